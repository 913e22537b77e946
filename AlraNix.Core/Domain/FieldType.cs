namespace AlraNix.Domain
{
    ///<summary>
    /// Типы полей
    ///</summary>
    public enum FieldType
    {
        /// <summary> Не определен </summary>
        Undefined = 0,

        /// <summary> Строка </summary>
        String = 1,

        /// <summary> Число </summary>
        Numeric = 2,

        /// <summary> Дата </summary>
        Date = 3,

        /// <summary> Булевое </summary>
        Bool = 4,

        /// <summary> Выпадающий список </summary>
        Select = 5,

        /// <summary> Прикрепляемый файл </summary>
        File = 6,

        /// <summary> Текстовый блок </summary>
        Text = 7,

        /// <summary> Перенос </summary>
        Break = 8,

        /// <summary> Свободный Html код</summary>
        CustomHtml = 9,

        /// <summary> Группа элементов </summary>
        ElementGroup = 10
    }
}
