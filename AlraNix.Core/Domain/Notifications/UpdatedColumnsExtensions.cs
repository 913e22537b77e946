namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// <para> Коллекция событий, по которым отправляются уведомления. </para>
    /// <para> Проверка значений событий происходит через битовые маски. </para>
    /// </summary>
    public static class UpdatedColumnsExtensions
    {
        /// <summary>
        /// Проверка на то, есть ли текущее событие в массиве событий уведомлений рассылки.
        /// </summary>
        /// <param name="val">Текущий массив событий.</param>
        /// <param name="e">Проверяемое событие.</param>
        /// <returns>Если данное событие есть в массиве событий, то вернет True; если события нет, то вернет False.</returns>
        public static bool Exists(this UpdatedColumns val, UpdatedColumns e) { return
                ((val & e) == e);
        }
    }
}
