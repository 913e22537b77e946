namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Numbers are explicit and not contiguous: 5 and 10 are absent. Give a new member its own
    /// number rather than relying on position.
    /// </summary>
    public enum TemplateType
    {
        TaskNotification = 1,
        NewUser = 2,
        NewsLetter = 3,
        UserCard = 4,
        ExternalCompany = 6,
        SMS = 7,
        Subscribe = 8,
        LowQuestionnaireMark = 9,
        TaskMustBeClosed = 11,
        ScheduleConfirmed = 12,
        Push = 13,
        RestorePassword = 14,
        ReminderOnTask = 15,
        /// <summary>
        /// Шаблон отчета об уведомлениях по активам
        /// </summary>
        AssetNotification = 16,
        /// <summary>
        /// Двухфакторная аутентификация
        /// </summary>
        TwoFactorAuth = 17,
    }
}
