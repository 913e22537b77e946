/*
 * Exposes the HTTP endpoints that tie the application's users to an Asterisk server. It covers
 * route lookup and call notifications handled by the injected service, an outgoing call request
 * sent to the configured server, choosing a user's main phone, and saving and reading a
 * call-centre operator's status. Every action first requires the system field IncludeAsteriskAPI
 * to equal "True". The later four actions also need the first Asterisks row to exist and be
 * enabled. The first three actions use the injected service and context from the base class, while
 * the rest open their own data context per request, and Call and ChangeStatus depend on a main
 * phone set through SetMainPhone.
 */
using AlraNix.API.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using System;
using System.Data.Linq;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace AlraNix.API.Asterisk
{
    [Authorize]
    public class AsteriskController : BaseController<IAsteriskService>
    {
        /// <summary>
        /// Placeholders: {0} is the server's stored Path, {1} the caller's main phone and {2} the
        /// dialled number, each with "ext" removed when PhoneHelper reports an extension number.
        /// </summary>
        const string callAddrTemplate = "{0}/api/c2c.php?operator={1}&client={2}";

        public AsteriskController(IAsteriskService service, AlraNixDataContext dc) : base(service, dc)
        {
        }

        [HttpGet]
        [Authorize(Roles = "editsettings")]
        public HttpResponseMessage GetPhoneRoute(string client, string id, string type = "plain")
        {
            // The switch is a plain string comparison, so only the exact value "True" enables it;
            // anything else answers 403 without calling the service.
            if (DataContext.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True"))
            {
                // mediaType is an instance field, so it must be set before HttpResponseMessage
                // builds the content; "json" in any letter case gives application/json, and any
                // other value gives text/plain.
                mediaType = type;

                HttpResponseMessage response;
                // An ArgumentException's message becomes the 400 body, while any other failure is
                // reduced to a bare 500 with no body.
                try
                {
                    var result = Service.GetRouteString(DataContext, client, type);
                    response = HttpResponseMessage(HttpStatusCode.OK, result);
                }
                catch (ArgumentException ex)
                {
                    response = HttpResponseMessage(HttpStatusCode.BadRequest, ex.Message);
                }
                catch (Exception)
                {
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
                return response;
            }
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

        [HttpGet]
        [Authorize(Roles = "editsettings")]
        public HttpResponseMessage PhoneCall(string client, string ext, string id)
        {
            if (DataContext.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True"))
            {
                // The service's bool maps directly to an empty 200 or 400.
                bool success = Service.IncomingCall(DataContext, client, ext, id);
                return success ? new HttpResponseMessage(HttpStatusCode.OK) : new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

        [HttpGet]
        [Authorize(Roles = "editsettings")]
        public HttpResponseMessage WhoAnswered(string @operator, string client, string id)
        {
            if (DataContext.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True"))
            {
            // The service takes client, id, operator in that order, which differs from the
            // action's own parameter order.
            var success = Service.CallAccepted(DataContext, client, id, @operator);
                return success ? new HttpResponseMessage(HttpStatusCode.OK) : new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }

		[HttpPost]
        [Route("api/asterisk/call", Order = 0)]
        public IHttpActionResult Call([FromBody]string phone)
        {
            // An empty or invalid number is rejected before any database work.
            if (string.IsNullOrEmpty(phone) || !PhoneHelper.IsValidPhoneNumber(phone, ""))
                return BadRequest(ResourceHelper.GeneralResource("Asterisk.InvalidPhoneNumber"));

            using (var dc = new AlraNixDataContext())
            {
                var role = dc.Roles.FirstOrDefault(r => r.Id == Identity.RoleId);
                // Only users whose role type is Company may start calls; everyone else gets 403.
                if (role.TypeId != (int) RoleType.Company)
                    return StatusCode(HttpStatusCode.Forbidden);
                
                var asterisk = dc.Asterisks.FirstOrDefault();
                var intregrationEnabled = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");
                if (asterisk == null || !asterisk.IsEnabled || !intregrationEnabled)
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntregrationDisabled"));

                // The caller's main phone is the first of their UserPhones rows with IsMain true;
                // a null IsMain counts as false.
                var currentUser = dc.UserPhones.FirstOrDefault(p => p.UserId == Identity.Id && p.IsMain.GetValueOrDefault());
                if (currentUser == null)
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.MainPhoneNotSet"));

                // Regex.Replace drops every case-sensitive "ext", so a main phone "ext101"
                // reported as an extension becomes operator=101, giving
                // "P/api/c2c.php?operator=101&client=..." for Path "P".
                var path = string.Format(callAddrTemplate, asterisk.Path, 
                    (PhoneHelper.IsExtPhoneNumber(currentUser.Phone) ? Regex.Replace(currentUser.Phone, "ext", "") : currentUser.Phone),
                    (PhoneHelper.IsExtPhoneNumber(phone) ? Regex.Replace(phone, "ext", "") : phone));
                // The stored login and password go to the server as HTTP Basic credentials.
                var auth = CreateEncodedHeader(asterisk.Login, asterisk.Password);

                // The request is synchronous, so the action waits for the Asterisk server before
                // answering.
                WebRequest req = WebRequest.Create(path);
                req.Method = "GET";
                req.Headers.Add("Authorization", auth);

                try
                {
                    // Error statuses normally surface as a WebException from GetResponse, so the
                    // catch disposes any attached response and returns the exception message as
                    // 400.
                    using (var response = (HttpWebResponse)req.GetResponse())
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            return BadRequest(response.StatusDescription);
                    }
                }
                catch (Exception ex)
                {
                    (ex as WebException)?.Response?.Dispose();
                    return BadRequest(ex.Message);
                }
            }
            // Success is reported only after the server answered 200.
            return Ok(new { success = true });
        }
        [HttpPost]
        [Route("api/asterisk/setmainphone", Order = 0)]
        public IHttpActionResult SetMainPhone([FromBody]string id)
        {
            // A non-numeric id is treated as an unknown phone; "0" is accepted and means clear the
            // main phone without choosing a new one.
            var parsed = int.TryParse(id, out int phoneId);
            if (!parsed)
                return BadRequest(ResourceHelper.GeneralResource("User.PhoneNotFound"));

            using (var dc = new AlraNixDataContext())
            {
                var asterisk = dc.Asterisks.FirstOrDefault();
                var intregrationEnabled = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");
                if (asterisk == null || !asterisk.IsEnabled || !intregrationEnabled)
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntregrationDisabled"));

                var user = dc.Users.First(u => u.Id == Identity.Id);
                var role = dc.Roles.First(x => x.Id == Identity.RoleId);
                // Company paths are compared by prefix below, so a company whose path starts with
                // the caller's company path counts as inside it.
                var myCompanyPath = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
                var userCompanyPath = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;
                // мой аккаунт - все поля доступны для редактирования
                // если есть право редактировать аккаунты, то все пользователи(и мое компании тоже, главный админ)
                // если есть права редактировать пользователей моей компании, но не больше чем мои права
                if (role.HasPermissionCache("editusers") ||
                    role.HasPermission(dc, "editmyaccount") ||
                    (role.HasPermissionCache("editowncompanyusers") && userCompanyPath.StartsWith(myCompanyPath)))
                {
                    // Ownership is checked before any flag is cleared, so an unknown id leaves the
                    // current main phone untouched.
                    if (phoneId != 0 && !user.UserPhones.Any(p => p.Id == phoneId))
                        return BadRequest(ResourceHelper.GeneralResource("User.PhoneNotFound"));
                    // All main flags are cleared first so that, after the single submit, only the
                    // chosen phone (or none for id 0) is marked main.
                    foreach (var item in user.UserPhones.Where(x => x.IsMain.GetValueOrDefault()))
                    {
                        item.IsMain = false;
                    }
                    if (phoneId != 0)
                    {
                        var phone = dc.UserPhones.First(p => p.Id == phoneId);
                        phone.IsMain = true;
                    }
                    ((System.Data.Linq.DataContext)dc).SubmitChanges();
                }
            }
            return Ok(new { success = true });
        }

        private string CreateEncodedHeader(string login, string password)
        {
            var base64 = string.Format("{0}:{1}", login, password).ToBase64String();
            return string.Format("Basic {0}", base64);
        }

        /// <summary>
        /// Сохранение статуса звонкаря
        /// </summary>
        [HttpPost]
        [Route("api/asterisk/changestatus", Order = 0)]
        public IHttpActionResult ChangeStatus([FromBody]string status)
        {
            // Only the callcentreoperator role may change its status.
            if (!Principal.IsInRole("callcentreoperator"))
                return StatusCode(HttpStatusCode.Forbidden);

            var succes = int.TryParse(status, out int operatorStatusInt);
            // The text must parse as an integer no larger than the largest OperatorStatusEnum
            // value.
            if (!succes || operatorStatusInt > Enum.GetValues(typeof(OperatorStatusEnum)).Cast<int>().Max())
                return BadRequest(ResourceHelper.GeneralResource("Asterisk.UnknownStatus"));

            using (var dc = new AlraNixDataContext())
            {
                var asterisk = dc.Asterisks.FirstOrDefault();
                var intregrationEnabled = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");
                if (asterisk == null || !asterisk.IsEnabled || !intregrationEnabled)
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntegrationDisabled"));

                // An enabled server with an empty Path is still rejected.
                if (string.IsNullOrEmpty(asterisk.Path))
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.EmptyPath"));

                var currentUser = dc.Users.First(u => u.Id == Identity.Id);
                // A main phone is required before an operator can report a status.
                if (!currentUser.UserPhones.Any(x => x.IsMain.GetValueOrDefault()))
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.MainPhoneNotSet"));

                // Each user's status is looked up by UserId; an existing row is updated only when
                // the value differs, so Changed keeps the time of the last real change.
                var operatorStatusSaved = dc.OperatorStatus.FirstOrDefault(s => s.UserId == currentUser.Id);
                if (operatorStatusSaved != null)
                {
                    if (operatorStatusSaved.Status != operatorStatusInt)
                    {
                        operatorStatusSaved.Status = operatorStatusInt;
                        operatorStatusSaved.Changed = DateTime.Now;
                    }
                }
                else
                {
                    operatorStatusSaved = new OperatorStatus
                    {
                        Status = operatorStatusInt,
                        Changed = DateTime.Now,
                        UserId = currentUser.Id
                    };
                    dc.OperatorStatus.InsertOnSubmit(operatorStatusSaved);
                }

                try
                {
                    // The database is written only when the change set holds an insert or update,
                    // so posting the same status again performs no write.
                    var changes = dc.GetChangeSet();
                    if (changes.Inserts.Count > 0 || changes.Updates.Count > 0)
                        dc.SubmitChanges();
                }
                catch (System.Exception ex)
                {
                    // Submit failures are returned as 500 carrying the exception.
                    return InternalServerError(ex);
                }

                return Ok(new { success = true });
            }
        }

        /// <summary>
        /// Получение статуса звонкаря
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetStatus()
        {
            if (!Principal.IsInRole("callcentreoperator"))
                return StatusCode(HttpStatusCode.Forbidden);

            using (var dc = new AlraNixDataContext())
            {
                var asterisk = dc.Asterisks.FirstOrDefault();
                var intregrationEnabled = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");
                if (asterisk == null || !asterisk.IsEnabled || !intregrationEnabled)
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntregrationDisabled"));

                // A user with no saved row gets OperatorStatusEnum.None; otherwise the raw stored
                // integer Status is returned.
                var operatorStatusSaved = dc.OperatorStatus.FirstOrDefault(s => s.UserId == Identity.Id);
                if (operatorStatusSaved == null)
                    return Ok(OperatorStatusEnum.None);

                return Ok(operatorStatusSaved.Status);
            }
        }
    }
}
