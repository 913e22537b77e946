namespace AlraNix.Domain.Enums
{
    public enum ReportTypeEnum
    {
        /// <summary>
        /// Values are implicit from 0, so inserting a member renumbers all the ones after it.
        /// </summary>
        ResolutionTimeFact,                 //  Фактическое время решения заявки (сумма всех затрат времени на выполнение заявки) (часы)

        /// <summary>
        /// Members without a note still take their place in the numbering.
        /// </summary>
        ClearResolutionTimeFact,

        ClientReactionTimeFact,             //  Фактическое время ответа клиенту (часы) (сумма всех затрат времени, что заявка была в статусах до назначения исполнителя а также от возвращения в статус назначения исполнителя)
        AverageTimeFact,                    //  Среднее время работы с заявкой (часы) с разрезом по дням
        ReOpen,                             //  Количество переоткрытых заявок (с разрезом по складу и дням)
        CompletedOnTime,                    //  Количество заявок завершенных в срок
        TotalExecuted,                      //  Общее количество выполненных заявок 
        OverdueCount,                       //  Количество просроченных заявок
        Closed,                             //  Закрытые заявки
        OverdueReaction,                    //  Нарушение реакции
        OverdueExecution,                   //  Нарушение решения
        AverageEvaluation,                  //  Средняя оценка
        /// <summary>
        /// New members go at the end so existing numbers stay the same.
        /// </summary>
        CompletedImmediately,
        Hours
    }
}
