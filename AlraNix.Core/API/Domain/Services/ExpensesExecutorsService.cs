/*
 * Builds expense executor views for one task: it loads the task, requires that the caller may view
 * it, then passes the search to the injected task service and maps each suggestion to an id, name
 * and rate.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace AlraNix.API.Domain.Services
{
    public class ExpensesExecutorsService : IExpensesExecutorsService
    {
        private readonly AlraNix.Domain.Services.ITaskService _taskService;

        public ExpensesExecutorsService(AlraNix.Domain.Services.ITaskService alraNixTaskService)
        {
            _taskService = alraNixTaskService;
        }

        public List<ExpensesExecutorsView> GetAll(AlraNixDataContext dc, string searchstring, int taskid, IAlraNixPrincipal principal)
        {
            var result = new List<ExpensesExecutorsView>();

            var identity = (IAlraNixIdentity)principal.Identity;

            // An unknown id gives null here, which is turned into an exception below instead of an
            // empty list.
            var task = dc.Tasks.FirstOrDefault(x => x.Id == taskid);
            
            if (task == null)
            {
                throw new Exception(AlraNix.ResourceHelper.GeneralResource("Task.TicketNotFound"));
            }

            // Rights are checked before searching, so a caller who may not view the task gets no
            // results at all.
            if (!task.CanView(dc, identity))
            {
                throw new Exception(AlraNix.ResourceHelper.GeneralResource("Task.NotHaveRightViewTask"));
            }

            var searchResult = _taskService.FindExpensesExecutors(dc, searchstring, taskid, principal, identity);

            foreach (var resultItem in searchResult)
            {
                // Each suggestion's data must be ExpensesSuggestionData, or the cast throws.
                var data = (AlraNix.Domain.ViewModels.ExpensesSuggestionData)resultItem.data;

                result.Add(new ExpensesExecutorsView
                {
                    Id = data.id,
                    Name = resultItem.value,
                    Rate = data.rate,
                });
            }

            return result;
        }
    }
}
