/*
 * SMTP sending kinds from None at 0 through Microsoft365 at 7, eight in all.
 */
namespace AlraNix.Domain.Enums
{
    public enum SmtpTypeEnum
    {
        None = 0,
        Local = 1,
        Custom = 2,
        MSGraph = 3,
        Yandex = 4,
        Google = 5,
        MailRu = 6,
        Microsoft365 = 7
    }
}
