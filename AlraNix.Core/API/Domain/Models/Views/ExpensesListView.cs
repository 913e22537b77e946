/*
 * Paged expense list: untyped expense items plus a Paginator.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class ExpensesListView
    {
        public List<object> Expenses { get; set; }
        public Paginator Paginator { get; set; }
    }
}
