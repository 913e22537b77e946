/*
 * Exposes create, read, update and delete endpoints for labour expenses attached to tasks, each
 * delegating to the injected service with the data context and current principal. Reads turn
 * failures into exceptions carrying a status code, while writes return error responses instead of
 * throwing. Create and update both answer with the saved expense and a Location header that points
 * at the Get action for its id.
 */
using System;
using System.Linq;
using System.Net;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace AlraNix.Web.API.Controllers
{
    //Контроллер по трудозатратам. Трудозатраты привязаны к задачам
    public class TaskExpensesController : BaseController<ITaskExpensesService>
    {
        public TaskExpensesController(ITaskExpensesService service, AlraNixDataContext dc) : base(service, dc)
        { }

        #region HTTPGET
        /// <summary>
		/// Получить трудозатраты
		/// </summary>
		/// <param name="taskid">ID заявки</param>
		/// <param name="pagesize">размер страницы, 25 записей по умолчанию</param>
		/// <param name="page">номер страницы</param>
		[HttpGet]
		public ExpensesListView GetAll(int taskid, string fields = null, int pagesize = 25, int page = 1)
		{
			try
			{
				// Paging defaults to 25 rows per page, page 1; any service error becomes a 400
				// carrying its message.
				return Service.GetAllForTask(DataContext, principal, taskid, fields, pagesize, page);
			}
			catch (Exception ex)
			{
				throw new HttpResponseException(HttpStatusCode.BadRequest, $"Ошибка!. {ex.Message}");
			}
		}

		/// <summary>
		/// Получить трудозатраты по ID
		/// </summary>
		/// <param name="id">ID трудозатрат</param>
		[HttpGet("{id}")]
		public ExpenseView Get(int id)
		{
			try
			{
				var expense = Service.Get(DataContext, principal, id);

				// A null result covers both a missing record and one the caller may not see, so
				// both give the same 404.
				if (expense == null)
					throw new HttpResponseException(HttpStatusCode.NotFound, $"Не найдено трудозатрат с ID = {id} или у вас недостаточно прав для просмотра информации");

				return expense;
			}
			catch (HttpResponseException)
			{
				// Rethrown as is so the 404 above is not caught by the general handler below and
				// turned into a 400.
				throw;
			}
			catch (Exception ex)
			{
				throw new HttpResponseException(HttpStatusCode.BadRequest, $"Ошибка!. {ex.Message}");
			}
		}
		#endregion

		#region HTTPPOST
		/// <summary>
		/// Создать трудозатраты
		/// </summary>
		/// <param name="expenseEdit">Тело запроса</param>
		[HttpPost]
		public IActionResult Post([FromBody] CreateExpense expenseEdit)
		{
			// Only a valid model with a non-null body reaches the service; otherwise a null body
			// is reported first, then the validation errors.
			if (ModelState.IsValid && expenseEdit != null)
			{
				try
				{
					var result = Service.Create(DataContext, principal, expenseEdit);
					var response = CreateResponse(HttpStatusCode.Created, result);
					// If the Get action cannot be reached, Url.Link returns null and "~" is used
					// as the Location instead.
					Response.Headers.Location = new Uri(Url.Link(null, new { action = "Get", id = result.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();
					return response;
				}
				catch (Exception ex)
				{
					return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при создании трудозатрат. Причина: " + ex.Message);
				}
			}
			else
			{
				if (expenseEdit == null)
				{
					return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришли пустые трудозатраты.");
				}

				// Each model error contributes its message, or its exception's message when the
				// message is empty, or an empty string if neither exists; for example, errors
				// "Required" and one with no text whose exception says "Bad date" join as
				// "Required, Bad date".
				var badModelResult = ModelState.Values.SelectMany(item => item.Errors, (item, error)
					=> string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage).ToList();

				return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при создании трудозатрат. Причина: " + string.Join(", ", badModelResult));
			}
		}
		#endregion

		#region HTTPPUT
		/// <summary>
		/// Обновить трудозатраты
		/// </summary>
		/// <param name="id">ID трудозатрат</param>
		/// <param name="expenseEdit">Тело запроса</param>
		[HttpPut("{id}")]
		public IActionResult Put(int id, [FromBody] EditExpense expenseEdit)
		{
			if (ModelState.IsValid && expenseEdit != null)
			{
				try
				{
					// The route id overwrites any id in the body, so the body cannot name a
					// different record than the URL.
					expenseEdit.Id = id;
					var result = Service.Update(DataContext, principal, id, expenseEdit);
					var response = CreateResponse(HttpStatusCode.OK, result);
					// Same Location logic as in Post, pointing at the Get action for the updated
					// id, with "~" when no link can be built.
					Response.Headers.Location = new Uri(Url.Link(null, new { action = "Get", id = result.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();
					return response;
				}
				catch (Exception ex)
				{
					return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить трудозатраты. Причина: " + ex.Message);
				}
			}
			else
			{
				if (expenseEdit == null)
				{
					return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе нет данных для изменения.");
				}
				if (!ModelState.IsValid)
				{
					var badModelResult = ModelState.Values.SelectMany(item => item.Errors, (item, error)
						=> string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage).ToList();
					return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить трудозатраты. Причина: " + string.Join(", ", badModelResult));
				}
				return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить трудозатраты. Причина не известна. Обратитесь к разработкчикам. Код ошибки: 18F29E86-1749-4A81-8A13-AB8EEF97F7CC");
			}
		}
		#endregion

		#region HTTPDELETE
		/// <summary>
		/// Удалить трудозатраты
		/// </summary>
		/// <param name="id">ID трудозатрат</param>
		[HttpDelete("{id}")]
		public IActionResult Delete(int id)
		{
			try
			{
				// Ok is returned only when the service call completes; any exception becomes a 400
				// with its message.
				Service.DeleteExpense(DataContext, id, principal);
			}
			catch (Exception ex)
			{
				return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось удалить трудозатраты. Причина: " + ex.Message);
			}
			return Ok();
		}
		#endregion
	}
}
