/*
 * Returns the executors for expenses on one task, narrowed by an optional search string and passed
 * the current principal. Every failure is mapped to a 400 response.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class ExpensesExecutorsController : BaseController<IExpensesExecutorsService>
    {
        public ExpensesExecutorsController(IExpensesExecutorsService service, AlraNixDataContext dc) : base(service, dc) { }

        /// <summary>
        /// taskid has no default, so under standard model binding a request without it binds to 0.
        /// When searchstring is omitted, the empty default is what reaches the service.
        /// </summary>
        [HttpGet]
        public List<ExpensesExecutorsView> GetAll(int taskid, string searchstring = "")
        {
            try
            {
                // The argument order differs from the action signature: the search text comes
                // before the task id, then the principal.
                var result = Service.GetAll(DataContext, searchstring, taskid, principal);

                return result;
            }
            catch (Exception ex)
            {
                var notes = "It wasn't succeeded to receive the list of executors for expenses.";

                throw new HttpResponseException(HttpStatusCode.BadRequest, notes, ex.Message);
            }
        }
    }
}
