/*
 * SMTP security modes: None as 0, STARTTLS as 1, TLS1 as 2.
 */
namespace AlraNix.Domain
{
    public enum SmtpAuthorizationMode
    {
        None = 0,
        STARTTLS = 1,
        TLS1 = 2
    }
}
