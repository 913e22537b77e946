namespace AlraNix.Domain
{
    /// <summary> Устройство Android, IOS и т.д. </summary>
    public enum DeviceOS
    {
        Default = 0,
        IOS = 1,
        Android = 2,
        WindowsPhone = 3,
        /// <summary>
        /// Mobile is for lock screen push messages, not for an OS.
        /// </summary>
        Mobile = 4 // Мобильное устройство - спец. случай для Push-уведомлений на на экран блокировки
    }
}
