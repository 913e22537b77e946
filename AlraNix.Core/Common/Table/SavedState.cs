namespace AlraNix.Common.Table
{
    /// <summary>
    /// Сохраняемы параметры таблицы
    /// </summary>
    public class SavedState
    {
        /// <summary>
        /// Порядковый номер
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Название сохранения
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Пользователь, для которого создано (Null - для всех)
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Общественное (доступно всем)
        /// </summary>
        public bool Public { get; set; }

        /// <summary>
        /// Вариант по умолчанию
        /// </summary>
        public bool Default { get; set; }
    }
}
