namespace AlraNix.Domain
{
    public enum DetectUserManagerRule
    {
        /// <summary>
        /// NotSet is 0, the default of an uninitialized field.
        /// </summary>
        NotSet = 0, // не назначено, пустое значение
        InheritFromDepartment = 1, // наследуется из подразделения
        SynchronizeWithAD = 2, // синхронизация с AD
        ManuallySet = 3, // устанавливается вручную
    }
}
