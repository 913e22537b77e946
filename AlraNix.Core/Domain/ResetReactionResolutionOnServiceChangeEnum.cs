namespace AlraNix.Domain
{
    /// <summary>
    /// Обновлять реакцию и решение при смене услуги
    /// </summary>
    public enum ResetReactionResolutionOnServiceChangeEnum
    {
        /// <summary>
        /// 0 keeps the existing reaction and resolution times.
        /// </summary>
        No = 0,                 //Не обновлять
        CurrentDate = 1,        //При создании и при установке доступа - обновлять (сбрасывать) на текущую дату
        CreateDate = 2          //При создании и при установке доступа - обновлять (сбрасывать) на дату создания заявки
    }
}
