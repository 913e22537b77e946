namespace AlraNix.Domain.Enums
{
    /// <summary>Специальные поля задачи</summary>
    public enum TaskFieldEnum
    {
        /// <summary>Сервис</summary>
        Service = 0,

        /// <summary>Приоритет</summary>
        Priority = 1,

        /// <summary>Пользователь</summary>
        User = 2,

        /// <summary>Тип связанного с задачей актива/client code</summary>
        AssetType = 3,

        /// <summary>Категория в ЗПРВ</summary>
        Category = 4,

        /// <summary>Тип задач </summary>
        TaskType = 5,

        /// <summary>Организация</summary>
        Company = 6
    }
}
