/*
 * Two automatic transition kinds: by status (1) or by deadline (2).
 */
namespace AlraNix.Domain.Models
{
    public enum AutoTransitionType
    {
        Status = 1,

        Deadline = 2
    }
}
