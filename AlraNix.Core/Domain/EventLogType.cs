namespace AlraNix.Domain
{
    /// <summary>
    /// Values are stored numbers; EscalationWarning is 18, after the others.
    /// </summary>
    public enum EventLogType
    {
        Warning = 0,
        MessageError = 1,
        MessageWarning = 2,

        //Ошибки AD:
        ADSyncError = 3,
        /// <summary>
        /// Each error code is followed by its warning, except EscalationWarning.
        /// </summary>
        ADSyncWarning = 4,

        // Ошибки ZABBIX синхронизации
        ZabbixSyncError = 5,
        ZabbixSyncWarning = 6,

        SendingMailError = 7,
        SendingMailWarning = 8,

        // Ошибки отправки SMS
        SendingSMSError = 9,
        SendingSMSWarning = 10,

        RRError = 11,
        //Ошибки эскалаций
        EscalationError = 12,
        /// <summary>
        /// 18 is out of order; new members need the next free number, 21.
        /// </summary>
        EscalationWarning = 18,

        /// <summary>Ошиибка в работе сервиса или базы данных</summary>
        InternalError = 13,

        /// <summary>Ошибка структуры Task.Subscribe по закрытию задачи</summary>
        NotificationOfClosedTaskError = 14,

        /// <summary>Ошибка создания уведомления, на уровне задачи, либо шагов</summary>
        CreateNotificationError = 15,

        /// <summary>Ошибка при автоматическом переводе статуса c Closed в Completed</summary>
        AutomaticStatusChangeError = 16,

        /// <summary>Предупреждение при обработке уведомления, либо массовом изменении</summary>
        NotificationWarning = 17,

        /// <summary>Ошибка создания заявки</summary>
        TaskSynchronizationWarning = 19,

        ///<summary>
        /// Информация о запущенном/остановленном сервисе обслужвания
        ///</summary>
        ServiceMaintenanceInfo = 20,

        Error = 21,
        Critical = 22,
        ErrorExceptionThrown = 23,
        SyncChilds = 24
    }
}
