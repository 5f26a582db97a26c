/*
 * Exceptions for two account failures: no account exists for an email, or the account has not set
 * up End-to-End Encryption; each keeps that email in Email.
 */
namespace Torderio.App.Authentication;

public sealed class AccountNotFoundException : Exception
{
    public string Email { get; }
    public AccountNotFoundException(string email) : base($"No account exists for {email} yet.") => Email = email;
}

public sealed class AccountEncryptionNotSetUpException : Exception
{
    public string Email { get; }
    public AccountEncryptionNotSetUpException(string email) : base($"The account {email} has not set up End-to-End Encryption yet.") => Email = email;
}
