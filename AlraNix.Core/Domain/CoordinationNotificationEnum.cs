namespace AlraNix.Domain
{
    /// <summary>
    /// Вид Уведомления при согласовании задачи
    /// </summary>
    public enum CoordinationNotificationEnum
    {
        /// <summary> Первое уведомление на согласование. </summary>
        FirstNotification = 1,
        /// <summary> Второе уведомление на согласование. </summary>
        SecondNotification = 2
    }
}
