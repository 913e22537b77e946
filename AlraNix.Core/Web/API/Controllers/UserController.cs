/*
 * Exposes user endpoints built on an IUserService and a data context passed to the base
 * controller. One endpoint returns the caller's own profile, two read one user or a page of users,
 * one creates a user and one updates a user. Service exceptions are caught and turned into 400
 * responses that carry the exception message. A null body or invalid model state also yields a 400
 * with an explanatory text.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Security;
using AlraNix.API.Domain.Services;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using view = AlraNix.API.Domain.Models.Views;

namespace AlraNix.Web.API.Controllers
{
    public class UserController : BaseController<IUserService>
    {
        public UserController(IUserService service, AlraNixDataContext dc)
            : base(service, dc)
        {
        }

        [HttpGet]
        [QueryParameterConstraint("getcurrentuserinfo")]
        public IActionResult GetCurrentuserinfo(bool getcurrentuserinfo)
        {
            // With no IAlraNixIdentity the response is an empty CurrenUserInfo, not an error.
            var identity = principal.Identity as IAlraNixIdentity;
            var currentUserInfo = new CurrenUserInfo();

            if (identity != null)
            {
                // Id, UTC offset and language come from the identity alone, so they are set even
                // when no matching user row is found below.
                currentUserInfo.Id = identity.Id;
                currentUserInfo.UtcOffset = FormatHelper.GetUtcOffset(identity.TimeZoneId);
                currentUserInfo.Language = identity.Language;

                var user = DataContext.Users.FirstOrDefault(x => x.Id == identity.Id);

                if (user != null)
                {
                    // Candidates are default "task" filters that the user owns, or unowned filters
                    // that are public or granted to the user or the user's role. Sorting by UserId
                    // descending puts null last in SQL Server and LINQ to Objects, so an owned
                    // filter wins. Example: user 7 has own default "B" and there is a public
                    // default "A"; "B" is returned even though "A" sorts first by Name, because
                    // Name only breaks ties.
                    var defaultTaskFilter = DataContext.Filter.Where(x => x.Page == "task" && x.IsDefault && (x.UserId == user.Id || (!x.UserId.HasValue && (x.IsPublic || x.FilterPermissions.Any(p => p.UserId == user.Id || p.RoleId == user.RoleId))))).OrderByDescending(x => x.UserId).ThenBy(x => x.Name).FirstOrDefault();

                    currentUserInfo.Email = user.Email;
                    currentUserInfo.Comments = user.Comments;
                    currentUserInfo.CompanyId = user.CompanyId;
                    currentUserInfo.IsArchive = user.IsArchive;
                    currentUserInfo.Login = user.Login;
                    currentUserInfo.MobilePhone = user.MobilePhone;
                    currentUserInfo.Name = user.Name;
                    currentUserInfo.Phone = user.Phone;
                    currentUserInfo.Position = user.Position;
                    currentUserInfo.RoleId = user.RoleId;
                    // Stays null when no default filter qualifies.
                    currentUserInfo.DefaultTaskFilterId = defaultTaskFilter?.Id;
                    currentUserInfo.RoleType = user.Role.TypeId;
                    // Projects each phone to an anonymous object; a null IsMain or IsMobile is
                    // reported as false.
                    currentUserInfo.Phones = user.UserPhones.Select(x => new { x.Id, x.Phone, IsMain = x.IsMain.GetValueOrDefault(), IsMobile = x.IsMobile.GetValueOrDefault() }).ToArray();
                }

            }

            return Ok(currentUserInfo);
        }

        // GET api/User/5
        [Authorize(Roles = "viewusers,editusers,editmyaccount")]
        [HttpGet("{id}")]
        public UserView Get(int id,int? taskId = null)
        {
            UserView item;
            try
            {
                // Any exception from the service becomes a 400, with the exception message as the
                // detail text.
                item = this.Service.Get(this.DataContext, this.principal, id, taskId);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest,
                    "It wasn't succeeded to receive the user.", ex.Message);
            }
            // The not-found check sits outside the try block, so its 404 is not caught and
            // rewrapped as a 400.
            if (item == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound,
                    string.Format("Нет пользователя с ID = {0}", id), null);
            }
            return item;
        }

        [Authorize(Roles = "viewusers,editusers")]
        [HttpGet]
        public IActionResult GetAll(string fields = null,
                                    [FromQuery]UserFilter userFilter = null,
                                    string search = null,
                                    int pagesize = 25,
                                    int page = 1       
            )
        {
            try
            {
                // Paging values go to the service unchanged, defaulting to page 1 of 25 rows; no
                // range check happens here.
                var result = Service.GetAll(DataContext, principal, fields, userFilter, search, pagesize, page);
                return Ok(result);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest,
                    "It wasn't succeeded to receive the Users.", ex.Message);
            }
        }

        // POST api/User
        [Authorize(Roles = "editusers")]
        [HttpPost]
        public IActionResult Post([FromBody] UserEdit userEdit)
        {
            // The service runs only for a non-null body with valid model state; the else branch
            // reports which of these two checks failed.
            if (this.ModelState.IsValid && userEdit != null)
            {
                UserView item;
                try
                {
                    item = this.Service.Create(this.DataContext, this.principal, userEdit);
                }
                catch (Exception ex)
                {
                    return this.HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось создать пользователя. Причина: " + ex.Message);
                }

                // Returns 201 with the created view as the body.
                ObjectResult message = CreateResponse(HttpStatusCode.Created, item);
                // Falls back to "~" when the Get action yields no link, which keeps the Uri
                // constructor from getting null.
                Response.Headers.Location = new System.Uri(Url.Link(null, new { action = "Get", id = item.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();
                return message;
            }
            else
            {
                if (userEdit == null)
                {
                    return this.HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой пользователь.");
                }
                else if (!ModelState.IsValid)
                {
                    // Flattens every model-state error into one string. An empty ErrorMessage
                    // falls back to the exception's message, or to an empty string if there is
                    // none, and the parts are joined with ", ".
                    var errorMessages = this.ModelState.Values
                    .SelectMany(item => item.Errors, (item, error) =>
                    { return (string.IsNullOrEmpty(error.ErrorMessage)) ? (error.Exception != null ? error.Exception.Message : "") : error.ErrorMessage; }).ToList();

                    return this.HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось создать пользователя. Причина: " + string.Join(", ", errorMessages));
                }
                else
                {
                    return this.HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось создать пользователя. Причина не известна. Обратитесь к разработчикам. Код ошибки: 234DDE6C-0BEF-11E3-B937-2E336188709B");
                }
            }
        }

        [Authorize(Roles = "editusers,editmyaccount")]
        [HttpPut("{id}")]
        public IActionResult Put(int id, [FromBody]dynamic userEdit)
        {
            if (this.ModelState.IsValid && userEdit != null)
            {
                bool result;
                try
                {
                    // The route id overwrites any Id sent in the body, so the URL decides which
                    // user is updated.
                    userEdit.Id = id;
                    // userEdit is dynamic, so the Update overload is chosen at run time from the
                    // body's actual type.
                    result = this.Service.Update(this.DataContext, this.principal, userEdit);
                }
                catch (Exception ex)
                {
                    return this.HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить пользователя. Причина: " + ex.Message);
                }
                // Only a true result gives 200. A false result falls through to the checks below,
                // and with a non-null body and valid state it reaches the final else message.
                if (result)
                    return this.HttpResponseMessage(HttpStatusCode.OK, "Обновление пользователя выполнено успешно.");
            }

            if (userEdit == null)
            {
                return this.HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой пользователь.");
            }
            else if (!ModelState.IsValid)
            {
                // Same error flattening as in Post: an empty message falls back to the exception
                // text, and the parts are joined with ", ".
                var errorMessages = this.ModelState.Values
                    .SelectMany(item => item.Errors, (item, error) =>
                    { return (string.IsNullOrEmpty(error.ErrorMessage)) ? (error.Exception != null ? error.Exception.Message : "") : error.ErrorMessage; }).ToList();

                return this.HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить пользователя. Причина: " + string.Join(", ", errorMessages));
            }
            else
            {
                return this.HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить пользователя. Причина не известна. Обратитесь к разработкчикам. Код ошибки: B9235ECE-0BF1-11E3-B42C-B4356188709B");
            }
        }
    }
}
