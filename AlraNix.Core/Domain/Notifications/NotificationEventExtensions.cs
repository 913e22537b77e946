namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// <para> Коллекция событий, по которым отправляются уведомления. </para>
    /// <para> Проверка значений событий происходит через битовые маски. </para>
    /// </summary>
    public static class NotificationEventExtensions
    {
        /// <summary>
        /// Проверка на то, есть ли текущее событие в массиве событий уведомлений рассылок.
        /// </summary>
        /// <param name="val">Текущий массив событий.</param>
        /// <param name="e">Проверяемое событие.</param>
        /// <returns>Если данное событие есть в массиве событий, то вернет True; если события нет, то вернет False.</returns>
        public static bool Exists(this NotificationEvent val, NotificationEvent e) { return
                ((val & e) == e);
        }
    }
}
