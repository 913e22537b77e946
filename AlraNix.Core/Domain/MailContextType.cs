/*
 * Three mail context choices: subject or content 0, subject 1, content 2.
 */
namespace AlraNix.Domain
{
    public enum MailContextType
    {
        SubjectOrContent = 0,
        Subject = 1,
        Content = 2
    }
}
