/*
 * Bit flags for the task fields that an update touched. They combine, so a change to both name and
 * deadline yields 4 + 32 = 36. None is 0, while NoChanged has its own bit (8192), so the two are
 * different values and a check for one does not match the other.
 */
using System;

namespace AlraNix.Domain.Notifications
{
    [Flags]
    public enum UpdatedColumns
    {
        None = 0,
        PriorityChanged = 0b_0000_0000_0000_0010,
        NameChanged = 0b_0000_0000_0000_0100,
        DescriptionChanged = 0b_0000_0000_0000_1000,
        MilestoneChanged = 0b_0000_0000_0001_0000,
        DeadlineChanged = 0b_0000_0000_0010_0000,
        FileListChanged = 0b_0000_0000_0100_0000,
        CategoriesChanged = 0b_0000_0000_1000_0000,
        TaskExpensesChanged = 0b_0000_0001_0000_0000,
        ParticipantsChanged = 0b_0000_0010_0000_0000,
        ServiceChange = 0b_0000_0100_0000_0000,
        CompletionStatusChanged = 0b_0000_1000_0000_0000,
        ReactionChanged = 0b_0001_0000_0000_0000,
        /// <summary>
        /// 8192; a value can carry this bit together with other change bits, because the code does
        /// not stop that.
        /// </summary>
        NoChanged = 0b_0010_0000_0000_0000,
        /// <summary>
        /// Признак того что в заявке обновилось дополнительное поле типа файл
        /// </summary>
        AdditionalFieldFileChanged = 0b_0100_0000_0000_0000,
    }
}
