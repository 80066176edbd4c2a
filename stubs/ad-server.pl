#!/usr/bin/perl
# Stand-in for Active Directory: a small LDAP server on 127.0.0.1 that serves the users of
# an LDIF file, with just the simple bind and the equalityMatch search that SSOAUTH sends.
# Usage: perl stubs/ad-server.pl PORT LDIF-FILE
package ADServer;
use strict;
use warnings;
use base 'Net::LDAP::Server';
use fields qw(bound);
use Net::LDAP::Constant qw(LDAP_SUCCESS LDAP_INVALID_CREDENTIALS LDAP_INSUFFICIENT_ACCESS);
use Net::LDAP::LDIF;

our @entries;

sub result
{
    my ($code, $message) = @_;
    return { 'matchedDN' => '', 'errorMessage' => $message || '', 'resultCode' => $code };
}

# A bind succeeds when the name is an entry's sAMAccountName, userPrincipalName or DN
# and the password is that entry's userPassword.
sub bind
{
    my ($self, $request) = @_;
    my $name = lc $request->{'name'};
    my $password = $request->{'authentication'}{'simple'};
    foreach my $entry (@entries)
    {
        my @names = map { lc } ($entry->dn, $entry->get_value('sAMAccountName'), $entry->get_value('userPrincipalName'));
        if (defined $password && grep({ $_ eq $name } @names)
            && grep({ $_ eq $password } $entry->get_value('userPassword')))
        {
            $self->{'bound'} = 1;
            return result(LDAP_SUCCESS);
        }
    }
    $self->{'bound'} = 0;
    return result(LDAP_INVALID_CREDENTIALS, 'Invalid Credentials');
}

# Every entry whose attribute equals the filter's value, with the requested attributes it holds.
sub search
{
    my ($self, $request) = @_;
    return result(LDAP_INSUFFICIENT_ACCESS, 'bind first') unless $self->{'bound'};
    my $match = $request->{'filter'}{'equalityMatch'};
    my $value = lc $match->{'assertionValue'};
    my @found;
    foreach my $entry (@entries)
    {
        next unless grep { lc eq $value } $entry->get_value($match->{'attributeDesc'});
        my @attributes;
        foreach my $type (@{ $request->{'attributes'} })
        {
            my ($held) = grep { lc eq lc $type } $entry->attributes;
            push @attributes, { 'type' => $held, 'vals' => [ $entry->get_value($held) ] } if $held;
        }
        push @found, { 'objectName' => $entry->dn, 'attributes' => \@attributes };
    }
    return (result(LDAP_SUCCESS), @found);
}

package main;
use IO::Socket::INET;

my ($port, $file) = @ARGV;
my $ldif = Net::LDAP::LDIF->new($file, 'r', 'onerror' => 'die');
while (my $entry = $ldif->read_entry)
{
    push @ADServer::entries, $entry;
}
my $listener = IO::Socket::INET->new('LocalAddr' => '127.0.0.1', 'LocalPort' => $port,
    'Listen' => 5, 'ReuseAddr' => 1) or die "cannot listen on 127.0.0.1:$port: $!\n";
$SIG{'CHLD'} = 'IGNORE';
while (my $socket = $listener->accept)
{
    if (fork() == 0)
    {
        my $handler = ADServer->new($socket);
        1 until $handler->handle;
        exit 0;
    }
    close $socket;
}
