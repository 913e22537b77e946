/*
 * Four import mail statuses with fixed, non-consecutive codes 7, 15, 18 and 19.
 */
namespace AlraNix.Domain.Enums
{
    public enum ImportMailStatus
    {
        Processed = 7,
        TaskCreated = 15,
        CommentAdded = 18,
        EvaluationAdded = 19
    }
}
