/*
 * Runs SSOAUTH.exe as a separate mono process against a Perl directory server seeded from
 * directory.ldif, then checks its exit code and log file. xUnit builds one DirectoryFixture for
 * the class, which picks a free port, starts the server and waits until it accepts connections.
 * Each test calls Run, which points the program at that port and stores the log in a field the
 * test's asserts then read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SSOAUTH.Tests
{
    /// <summary>
    /// Starts the Active Directory stand-in, stubs/ad-server.pl, on a free loopback port.
    /// </summary>
    public class DirectoryFixture : IDisposable
    {
        public readonly int Port;
        readonly Process server;

        public DirectoryFixture()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped again so the Perl
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
            server = Process.Start("perl", new[] { Path.Combine(stubs, "ad-server.pl"), Port.ToString(), Path.Combine(stubs, "directory.ldif") });
            // Polls every 100 ms. Once tries reaches 100 the filter no longer matches, so the
            // SocketException escapes and the fixture fails after about ten seconds.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // A successful connect proves the server is listening. The client is closed at
                    // once.
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Passing true also kills any child processes of the server.
            server.Kill(true);
        }
    }

    public class ProgramTests : IClassFixture<DirectoryFixture>
    {
        readonly DirectoryFixture directory;
        /// <summary>
        /// Set by each Run call. xUnit creates a new instance for every test, so one test never
        /// sees another's log.
        /// </summary>
        String log;

        public ProgramTests(DirectoryFixture directory)
        {
            this.directory = directory;
        }

        /// <summary>
        /// Runs SSOAUTH.exe under mono in a fresh working directory, keeps its ADSSOLog.txt (null
        /// when none was written) and returns its exit code.
        /// </summary>
        int Run(String username, String password, String employeecode)
        {
            // A fresh folder ensures any ADSSOLog.txt found was written by this run, which the
            // Assert.Null check relies on.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("mono") { WorkingDirectory = folder };
            // Arguments go in a fixed order: executable, username, password, employee code,
            // host:port, attribute name, then "CORP".
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "SSOAUTH.exe"), username, password,
                employeecode, "127.0.0.1:" + directory.Port, "employeeID", "CORP" })
                start.ArgumentList.Add(arg);
            using (var program = Process.Start(start))
            {
                program.WaitForExit();
                var path = Path.Combine(folder, "ADSSOLog.txt");
                log = File.Exists(path) ? File.ReadAllText(path) : null;
                return program.ExitCode;
            }
        }

        [Fact]
        public void MatchingCodeExitsZeroWithoutLog()
        {
            Assert.Equal(0, Run("john_smith_", "Secret1", "E1001"));
            Assert.Null(log);
        }

        [Fact]
        public void WrongCodeExitsFourAndLogsTheDirectorysCode()
        {
            Assert.Equal(4, Run("john_smith", "Secret1", "E9999"));
            Assert.Contains("employyee code mismatch", log);
            Assert.Contains("ADEmployeeID:  E1001", log);
            // The password must never be written to the log.
            Assert.DoesNotContain("Secret1", log);
        }

        [Fact]
        public void UserWithoutAttributeExitsOne()
        {
            Assert.Equal(1, Run("mary_jones", "Secret2", "E1002"));
            Assert.Contains("field not found in AD database", log);
        }

        [Fact]
        public void BindByPrincipalNameIsNoAccountNameAndExitsTwo()
        {
            Assert.Equal(2, Run("peter.brown@corp.example", "Secret3", "E1003"));
            Assert.Contains("user not found in Active directory", log);
        }

        [Fact]
        public void WrongPasswordExitsThree()
        {
            Assert.Equal(3, Run("john_smith", "Wrong", "E1001"));
            Assert.Contains("Invalid Credentials", log);
        }

        [Fact]
        public void FilterCharactersInNameMatchLiterally()
        {
            // Success requires the asterisk and parentheses to reach the directory as literal name
            // characters.
            Assert.Equal(0, Run("a*(b)", "Secret4", "E1004"));
        }
    }
}
