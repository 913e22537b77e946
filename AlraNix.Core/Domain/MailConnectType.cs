/*
 * Mail connection kinds; POP3 is 1 and IMAP is 2, though IMAP is listed first.
 */
namespace AlraNix.Domain
{
    public enum MailConnectType
    {
        IMAP = 2,
        POP3 = 1,
        MSGraph = 3,
        Yandex = 4,
        Google = 5,
        MailRu = 6,
        Microsoft365 = 7
    }
}
