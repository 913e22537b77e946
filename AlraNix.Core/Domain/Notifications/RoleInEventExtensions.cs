namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// <para> Коллекция ролей, которые должны получить уведомленеия рассылки. </para>
    /// <para> Проверка значений ролей происходит через битовые маски. </para>
    /// </summary>
    public static class RoleInEventExtensions
    {
        /// <summary>
        /// Проверка на то, есть ли текущая роль в массиве ролей уведомлений рассылки.
        /// </summary>
        /// <param name="val">Текущий массив ролей.</param>
        /// <param name="e">Проверяемая роль.</param>
        /// <returns>Если данная роль есть в массиве ролей, то вернет True; если роли нет, то вернет False.</returns>
        public static bool Exists(this RoleInEvent val, RoleInEvent e)
        {
            // True only when every bit of e is set in val. An empty e (zero) always matches, so
            // checking for no role returns true.
            return
                ((val & e) == e);
        }
    }
}
