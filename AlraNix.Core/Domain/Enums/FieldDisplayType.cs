namespace AlraNix.Domain.Enums
{
    /// <summary>Режим отображения поля</summary>
    public enum FieldDisplayType
    {
        /// <summary>Не показываем. Так как 0  дефолтное для enum-ов - показываем Вью по дефолту
        /// да, и записывать в базу 0 не критично в принципе. Как минимум не критично для публикации фичи</summary>
        None = 0,

        /// <summary>Form view полей</summary>
        Edit = 1,

        /// <summary>На просмотр "строки" в Grid view</summary>
        View = 2
    }
}
