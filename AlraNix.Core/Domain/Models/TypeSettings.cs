namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Настройки типов заявок
    /// </summary>
    public static class TypeSettings
    {
        /// <summary>
        /// Тип поля настройки (FieldTypeId); прочие значения - текст
        /// </summary>
        public enum FieldType
        {
            CheckBox = 2,
            ComboBox = 3,
            CheckList = 4
        }
    }
}
