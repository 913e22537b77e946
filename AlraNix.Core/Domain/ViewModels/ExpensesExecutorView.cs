/*
 * Adds a decimal Rate to the id and name inherited from IdName.
 */
namespace AlraNix.Domain.ViewModels
{
    public class ExpensesExecutorView : IdName
    {
        public decimal Rate { get; set; }
    }
}
