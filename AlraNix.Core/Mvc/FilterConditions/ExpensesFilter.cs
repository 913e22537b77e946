using AlraNix.Common.Filter;
using AlraNix.Mvc.ViewModels;

namespace AlraNix.Mvc.FilterConditions
{
    /// <summary>A filter condition over the rows of the expenses report.</summary>
    public interface IExpensesFilterCondition : IFilterCondition<TaskExpensePair>
    {
    }

    /// <summary>The filter of the expenses report; its conditions are IExpensesFilterCondition.</summary>
    public class ExpensesFilter : Filter<TaskExpensePair>
    {
    }
}
