/*
 * Twenty-one system task fields coded 1 to 21 in order, from Name to Reason. No value is 0, so a
 * default TaskMainFieldsEnum matches none of them.
 */
namespace AlraNix.Domain
{
    /// <summary>
    /// Поля Системные "Общая информация",...(ТЗ)
    /// </summary>
    public enum TaskMainFieldsEnum
    {
        Name = 1,
        Description = 2,
        Status = 3,
        Priority = 4,
        Deadline = 5,
        Categories = 6,
        Files = 7,
        Assets = 8,
        Comment = 9,
        Lifetime = 10,
        Expenses = 11,
        Creator = 12,
        Executors = 13,
        ExecutorGroups = 14,
        Participants = 15,
        SystemFields = 16,
        IsCommentHiddenForClient = 17,
        Issuer = 18,
        EvaluationId = 19,
        Checkbox = 20,
        Reason = 21
    }
}
