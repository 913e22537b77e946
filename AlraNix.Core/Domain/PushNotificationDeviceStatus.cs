namespace AlraNix.Domain
{
    /// <summary>
    /// Статус Устройства в PushNotification
    /// </summary>
    public enum PushNotificationDeviceStatus
    {
        /// <summary>Есть еще не отосланные сообщения этому устройству.</summary>
        NoSent = 1,
        /// <summary>Все сообщения данному устройству отосланны.</summary>
        Sent = 2,
        /// <summary>Не верный UUID.</summary>
        InvalidToken = 3,
        /// <summary>Время жизни нотификации истекло.</summary>
        Expired = 4,
        /// <summary>Регистрационные данные устройства изменились.</summary>
        Changed = 5,
        /// <summary>Данные переданные нами о приложении и и ID устройства не совпадают.</summary>
        MismatchSender = 6,
        /// <summary>В процессе обработки.</summary>
        InProcessing = 7
    }
}
