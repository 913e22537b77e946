/*
 * Pairs an integer id with a decimal rate and holds no logic.
 */
namespace AlraNix.Domain.ViewModels
{
    public class ExpensesSuggestionData
    {
        public int id { get; set; }

        public decimal rate { get; set; }
    }
}
