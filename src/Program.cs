/*
 * Checks a user's credentials and employee code against Active Directory and reports the outcome
 * as a process exit code. Main reads six positional arguments, normalises the username, binds to
 * LDAP with the supplied credentials and searches for the account by sAMAccountName, loading the
 * requested attribute. It returns 0 when a value of that attribute equals the employee code, 4 on
 * a mismatch, 1 when the attribute is absent, 2 when no account matches and 3 on any exception.
 * Every non-zero outcome appends a framed block to ADSSOLog.txt, resolved against the current
 * working directory.
 */
using System;
using System.IO;
using System.DirectoryServices;

namespace SSOAUTH
{
    class Program
    {
        static public int Main(string [] args)
        {
            // Argument order is username, password, employee code, LDAP host or path, attribute
            // name, then a domain name that is used only in log lines.
            var username = args[0];
            var password = args[1];
            var employeecode = args[2];
            var domain = args[3];
            var field = args[4];
            var domain_name = args[5];
            var path = "ADSSOLog.txt";
            // Normalisation example: "john_doe__" stays the same after TrimEnd, becomes "john doe
            // " after the underscore replacement, and the loop then strips the new trailing spaces
            // to give "john doe".
            String cleanedUsername=username.TrimEnd();
            cleanedUsername = cleanedUsername.Replace("_", " ");
            // The loop is needed because trailing underscores become trailing spaces only after
            // TrimEnd has already run.
            while (cleanedUsername.Length > 0 && cleanedUsername.Substring(cleanedUsername.Length-1, 1)==" ")
                cleanedUsername=cleanedUsername.Remove(cleanedUsername.Length - 1);
            String domainUsername = domain_name+"\\"+ cleanedUsername;
            try
            {
                // The bind is made with the cleaned username, not domainUsername. Bad credentials
                // or an unreachable host show up as exceptions when the search runs, so they end
                // in the catch block and return 3.
                DirectoryEntry entry = new DirectoryEntry("LDAP://" + domain, cleanedUsername, password);

                DirectorySearcher Searcher = new DirectorySearcher(entry);
                // Escaping keeps characters such as "*" or ")" in the username from changing the
                // filter's meaning.
                Searcher.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(cleanedUsername) + ")";
                Searcher.PropertiesToLoad.Add("cn");
                // Loading the attribute named by the caller makes its values appear in
                // result.Properties for the comparison below.
                Searcher.PropertiesToLoad.Add(field);

                SearchResult result;                
                result = Searcher.FindOne();
                if (result != null)
                {
                    ResultPropertyCollection fields=result.Properties;
                    foreach (String ldapField in fields.PropertyNames)
                    {
                        foreach (Object fieldValue in fields[ldapField])
                        {
                            // Attribute names are matched case-insensitively because the caller's
                            // spelling may differ from the name the directory returns.
                            if (String.Equals(ldapField, field, StringComparison.OrdinalIgnoreCase))
                            {
                                // The comparison is ordinal and case-sensitive on the value's
                                // string form. For a multi-valued attribute, the first value
                                // examined decides the result: a match returns 0 and a mismatch
                                // returns 4 without checking later values.
                                if (employeecode == fieldValue.ToString())
                                {
                                    return 0;
                                }
                                else
                                {
                                    if (!File.Exists(path))
                                    {
                                        File.Create(path).Dispose();

                                    }
                                    using (StreamWriter outputFile = File.AppendText(path))
                                    {
                                        outputFile.WriteLine("=============Error Logging ===========");
                                        outputFile.WriteLine("===========Start============= " + DateTime.Now);
                                        outputFile.WriteLine("Username:" + cleanedUsername);
                                        outputFile.WriteLine("DomainUsername:" + domainUsername);
                                        // The password is never written to the log; only whether
                                        // it was null is recorded.
                                        if (password != null)
                                            outputFile.WriteLine("Password:*********");
                                        else
                                            outputFile.WriteLine("Password:");
                                        outputFile.WriteLine("employeecode:" + employeecode);
                                        outputFile.WriteLine("domain:" + domain);
                                        outputFile.WriteLine("Field:" + field);
                                        outputFile.WriteLine("Connection String:LDAP://" + domain + "," + domainUsername);
                                        outputFile.WriteLine("Error Message: succesfull AD login employyee code mismatch");
                                        outputFile.WriteLine("ADFIELD:  "+ldapField);
                                        outputFile.WriteLine("ADEmployeeID:  " + fieldValue.ToString());
                                        outputFile.WriteLine("===========End============= " + DateTime.Now);
                                    }
                                    return 4;
                                }
                            }
                        }
                    }
                    // This point is reached only when the account was found but none of the
                    // returned properties carried the requested attribute name, for example
                    // because the attribute is empty on that account.
                    if (!File.Exists(path))
                    {
                        File.Create(path).Dispose();

                    }
                    using (StreamWriter outputFile = File.AppendText(path))
                    {
                        outputFile.WriteLine("=============Error Logging ===========");
                        outputFile.WriteLine("===========Start============= " + DateTime.Now);
                        outputFile.WriteLine("Username:" + cleanedUsername);
                        outputFile.WriteLine("DomainUsername:" + domainUsername);
                        if (password != null)
                            outputFile.WriteLine("Password:*********");
                        else
                            outputFile.WriteLine("Password:");
                        outputFile.WriteLine("employeecode:" + employeecode);
                        outputFile.WriteLine("domain:" + domain);
                        outputFile.WriteLine("Field:" + field);
                        outputFile.WriteLine("Connection String:LDAP://" + domain + "," + domainUsername);
                        outputFile.WriteLine("Error Message: succesfull AD login. field not found in AD database");
                        outputFile.WriteLine("===========End============= " + DateTime.Now);
                    }
                    // Exit code 1 means the credentials worked but there was nothing to compare
                    // the employee code against.
                    return 1;
                    
                }
                else
                {
                    // A null FindOne result means the bind succeeded but no account matched the
                    // sAMAccountName filter.
                    if (!File.Exists(path))
                    {
                        File.Create(path).Dispose();

                    }
                    using (StreamWriter outputFile = File.AppendText(path))
                    {
                        outputFile.WriteLine("=============Error Logging ===========");
                        outputFile.WriteLine("===========Start============= " + DateTime.Now);
                        outputFile.WriteLine("Username:" + cleanedUsername);
                        outputFile.WriteLine("DomainUsername:" + domainUsername);
                        if (password != null)
                            outputFile.WriteLine("Password:*********");
                        else
                            outputFile.WriteLine("Password:");
                        outputFile.WriteLine("employeecode:" + employeecode);
                        outputFile.WriteLine("domain:" + domain);
                        outputFile.WriteLine("Field:" + field);
                        outputFile.WriteLine("Connection String:LDAP://" + domain + "," + domainUsername);
                        outputFile.WriteLine("Error Message: user not found in Active directory");
                        outputFile.WriteLine("===========End============= " + DateTime.Now);
                    }
                    return 2;
                }
            }catch(Exception ex)
            {
                // The log block here adds the exception message and stack trace, so problems with
                // the bind, the network or the filter can be told apart afterwards.
                if (!File.Exists(path))
                {
                    File.Create(path).Dispose();

                }
                using (StreamWriter outputFile = File.AppendText(path))
                {
                    outputFile.WriteLine("=============Error Logging ===========");
                    outputFile.WriteLine("===========Start============= " + DateTime.Now);
                    outputFile.WriteLine("Username:" + cleanedUsername);
                    outputFile.WriteLine("DomainUsername:" + domainUsername);
                    if (password != null)
                        outputFile.WriteLine("Password:*********");
                    else
                        outputFile.WriteLine("Password:");
                    outputFile.WriteLine("employeecode:" + employeecode);
                    outputFile.WriteLine("domain:" + domain);
                    outputFile.WriteLine("Field:" + field);
                    outputFile.WriteLine("Connection String:LDAP://" + domain + "," + domainUsername);
                    outputFile.WriteLine("Error Message: " + ex.Message);
                    outputFile.WriteLine("Stack Trace: " + ex.StackTrace);
                    outputFile.WriteLine("===========End============= " + DateTime.Now);
                }
                return 3;
            }
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filter values, replacing each
        /// with a backslash and its two-digit hex code.
        /// </summary>
        static String EscapeLdapFilterValue(String value)
        {
            // The backslash must be replaced first; otherwise the backslashes added by later
            // replacements would be escaped again. Example: "a*b" becomes "a\2ab", while "a\b"
            // becomes "a\5cb".
            return value.Replace("\\", "\\5c")
                        .Replace("*", "\\2a")
                        .Replace("(", "\\28")
                        .Replace(")", "\\29")
                        .Replace("\0", "\\00");
        }
    }
}
