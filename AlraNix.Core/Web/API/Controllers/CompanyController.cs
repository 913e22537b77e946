namespace AlraNix.Web.API.Controllers
{
    using System;
    using System.Linq;
    using System.Net;
    using AlraNix.API.Domain.Models.Views;
    using AlraNix.API.Domain.Services;
    using AlraNix.Domain.Exceptions;
    using AlraNix.Domain.Models;
    using AlraNix.Web.API.Controllers.Base;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;

    
    #nullable enable

    /// <summary>
    /// Компания
    /// </summary>
    public class CompanyController : BaseController<ICompanyService>
    {
        /// <inheritdoc />
        public CompanyController(ICompanyService service, AlraNixDataContext dc) : base(service, dc)
        {
        }

        // GET: api/Companies/id
        /// <summary>
        /// Получение одной компании
        /// </summary>
        /// <remarks>/api/companies/id?user=&lt;имя&gt;&amp;appkey=&lt;ключ&gt;</remarks>
        /// <param name="id">ID компании в базе</param>
        /// <returns>Возвращает представление с заполненным справочником компаний (см. <see cref="CompanyView"/>)</returns>
        /// <response code="400">Не удалось получить компанию</response>
        /// <response code="404">Не существует компании с указанным ID</response>
        [Authorize(Roles = "viewusers,editusers")]
        [HttpGet("{id}")]
        public CompanyView Get(int id)
        {
            CompanyView? company;

            try
            {
                // проверяем наличие компании
                company = Service.Get(DataContext, principal, id);
            }
            catch (Exception ex)
            {
                // Any failure in the service, including a failed permission check if the service
                // makes one, is answered as 400 with the underlying exception message, never as
                // 500.
                var msg = "It wasn't succeeded to receive the company.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, msg, ex.Message);
            }

            // A null from the service is answered as 404, so callers can tell a missing company
            // from a failed query.
            if (company == null)
                throw new HttpResponseException(HttpStatusCode.NotFound,
                    $"Нет компании с ID = {id}", null);

            return company;
        }

        // GET: api/Companies?fields=
        /// <summary>
        /// Получение списка компаний
        /// </summary>
        /// <remarks>/api/companies?user=&lt;имя&gt;&amp;appkey=&lt;ключ&gt;</remarks>
        /// <param name="fields">Если строка параметра не пустая, таблица компаний включает подчиненную таблицу поля (см. <see cref="Field"/>)</param>
        /// <param name="companyView">Параметры разворачивания <see cref="CompanyFilter"/></param>
        /// <param name="search">Строка поиска</param>
        /// <param name="pagesize">Размер страницы (по умолчанию = 25)</param>
        /// <param name="page">Номер страницы (по умолчанию = 1)</param>
        /// <returns>Возвращает представление с заполненным справочником компаний (см. <see cref="CompanyListView"/>)</returns>
        /// <response code="400">Не удалось получить список компаний</response>
        [Authorize(Roles = "viewusers,editusers")]
        [HttpGet]
        public CompanyListView GetAll(string? fields = null, [FromQuery] CompanyFilter? companyView = null, string? search = null, int pagesize = 25, int page = 1)
        {
            try
            {
                // Paging defaults are 25 items per page starting at page 1; the values reach the
                // service unchanged, so range checks on pagesize and page are left to the service.
                return Service.GetAll(DataContext, principal, fields, companyView, search, pagesize, page);
            }
            catch (Exception ex)
            {
                // Every exception from the list query becomes a 400 carrying the exception
                // message.
                var msg = "It wasn't succeeded to receive the list of companies.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, msg, ex.Message);
            }
        }
        
        // POST: api/Company
        /// <summary>
        /// Добавление компании
        /// </summary>
        /// <remarks>/api/Company?user=&lt;имя&gt;&amp;appkey=&lt;ключ&gt;</remarks>
        /// <param name="companyEdit">Представление добавляемой компании</param>
        /// <response code="201">Добавление компании выполнено успешно (Созданная компания содержится в теле ответного сообщения)</response>
        /// <response code="400">Ошибка добавления компании</response>
        [Authorize(Roles = "editusers")]
        [HttpPost]
        public IActionResult Post([FromBody] dynamic companyEdit)
        {
            // Both checks pass only on the success path; the fallbacks below are ordered so that a
            // null body is reported before model-state errors.
            if (ModelState.IsValid && companyEdit != null)
            {
                CompanyView company;

                try
                {
                    // запрашиваем сервис
                    company = Service.Create(DataContext, principal, companyEdit);
                }
                catch (Exception ex)
                {
                    // The exception message goes to the client as the reason, appended to the
                    // fixed prefix.
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось создать компанию. Причина: " + ex.Message);
                }

                var response = CreateResponse(HttpStatusCode.Created, company);
                // Url.Link can return null when no route reaches the Get action; "~" keeps the Uri
                // constructor from receiving null. The header is set on Response after the result
                // object is built, which works because headers are written when the result
                // executes.
                Response.Headers["Location"] = new Uri(Url.Link(null,
                                                                   new { action = "Get", company.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();
                return response;
            }

            if (companyEdit == null)
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришал пустая компания.");

            if (!ModelState.IsValid)
            {
                // Each model-state error contributes its ErrorMessage, or the message of its
                // exception when ErrorMessage is empty, or an empty string when neither exists.
                // Empty entries still appear in the joined text, for example "a, , b".
                var message = ModelState.Values
                    .SelectMany(item => item.Errors, (item, error) =>
                        String.IsNullOrEmpty(error.ErrorMessage)
                            ? error.Exception != null ? error.Exception.Message : ""
                            : error.ErrorMessage)
                    .ToList();

                return HttpResponseMessage(HttpStatusCode.BadRequest,
                    "Не удалось создать компанию. Причина: " + String.Join(", ", message));
            }

            // Unreachable for a non-null body with valid model state, since that case returns
            // above; kept as a final fallback with a fixed error code.
            return HttpResponseMessage(HttpStatusCode.BadRequest,
                                       "Не удалось создать компанию. Причина не известна. Обратитесь к разработчикам. Код ошибки: 234DDE6C-0BEF-11E3-B937-2E336188709B");
        }


        // PUT: api/Company/id
        /// <summary>
        /// Редактирование компании
        /// </summary>
        /// <remarks>/api/Company/id?user=&lt;имя&gt;&amp;appkey=&lt;ключ&gt;</remarks>
        /// <param name="id">ID редактируемого объекта</param>
        /// <param name="companyEdit">
        /// Представление редактируемого объекта
        /// </param>
        /// <response code="200">Обновление компании выполнено успешно</response>
        /// <response code="400">Ошибка обновления компании</response>
        [Authorize(Roles = "editusers")]
        [HttpPut("{id}")]
        public IActionResult Put(int id, [FromBody] dynamic companyEdit)
        {
            // Setting Id from the route inside the try means a body without a settable Id, or a
            // failed dynamic call, becomes a 400 with the exception text rather than an unhandled
            // error. The route id always overrides any Id sent in the body.
            if (ModelState.IsValid && companyEdit != null)
            {
                try
                {
                    // запрашиваем сервис
                    companyEdit.Id = id;
                    // Only a true result answers 200; false leaves the try and continues to the
                    // checks below.
                    if (Service.Update(DataContext, principal, companyEdit))
                    {
                        return HttpResponseMessage(HttpStatusCode.OK, "Обновление компании выполнено успешно.");
                    }
                }
                catch (Exception ex)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest,
                        "Не удалось обновить компанию. Причина: " + ex.Message);
                }
            }

            // Reached in three cases: a null body, invalid model state, or Update returning false.
            // A false from Update with a valid body falls through to the fixed error-code message
            // below, not to a 200.
            if (companyEdit == null)
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришла пустая компания.");

            if (!ModelState.IsValid)
            {
                // Same flattening as in Post, so both actions report binding errors in one format.
                var message = ModelState.Values
                    .SelectMany(item => item.Errors, (item, error) =>
                        String.IsNullOrEmpty(error.ErrorMessage)
                            ? error.Exception != null ? error.Exception.Message : ""
                            : error.ErrorMessage)
                    .ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest,
                    "Не удалось обновить компанию. Причина: " + String.Join(", ", message));
            }

            // Reached when the body is valid and non-null but Update returned false.
            return HttpResponseMessage(HttpStatusCode.BadRequest,
                                       "Не удалось обновить компанию. Причина не известна. Обратитесь к разработкчикам. Код ошибки: B9235ECE-0BF1-11E3-B42C-B4356188709B");
        }
    }
}
