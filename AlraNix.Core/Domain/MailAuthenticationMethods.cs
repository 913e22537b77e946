namespace AlraNix.Domain
{
    /// <summary>
    /// ImportMailAccount.AuthenticationMode: the SASL mechanism used to log in to the mailbox
    /// (values as the mail library's authentication method flags; All lets the client choose).
    /// </summary>
    public enum MailAuthenticationMethods
    {
        None = 0,
        Login = 2,
        Plain = 4,
        Ntlm = 16,
        All = 63
    }
}
