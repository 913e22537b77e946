namespace AlraNix.Domain.Enums
{
    /// <summary>Типы настраиваемых настроек</summary>
    public enum SettingsGroupType
    {
        /// <summary>
        /// Groups of settings; values are stored.
        /// </summary>
        Business=1,           // бизнес-логика
        Interface=2,          // Настройки интерфейса
        Constants =3,         // Константы
        OtherSettings =4,     //Остальные настройки
        /// <summary>
        /// Security is the last group, 5.
        /// </summary>
        Security =5,          // Безопасность

    }
}
