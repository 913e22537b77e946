namespace AlraNix.Domain
{
    /// <summary>
    /// варианты чистки таблицы
    /// </summary>
    public enum ClearTable
    {
        /// <summary>
        /// Members have no explicit values, so reordering them shifts their numbers.
        /// </summary>
        ImportMail,
        Notification,
        EventLog,
        PushNotification,
        TaskFile,
        TaskRemind
    }
}
