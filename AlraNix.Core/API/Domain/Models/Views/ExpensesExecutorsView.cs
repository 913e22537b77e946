/*
 * An executor in expense data, by id and name, with a decimal Rate.
 */
namespace AlraNix.API.Domain.Models.Views
{
    public class ExpensesExecutorsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }
}
