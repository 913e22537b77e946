namespace AlraNix.Domain
{
    /// <summary>Кому позволительно менять статус на отличный от начального </summary>
    public enum CanChangeStatusOtherThanInitialEnum
    {
        /// <summary>Кто угодно, по умолчанию</summary>
        Possible = 0,

        /// <summary>Только исполнитель</summary>
        Executor = 1,

        /// <summary>Исполнитель и из группы</summary>
        ExecutorOrGroup = 2,
    }
}
