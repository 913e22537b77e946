/*
 * Exposes a telephony integration to authorized API users, and every action first requires a
 * system field "IncludeAsteriskAPI" whose value is exactly "True". The three GET endpoints for
 * route lookup, incoming calls and answered calls hand the injected data context and query values
 * to the injected service. The remaining actions open their own AlraNixDataContext and also need
 * the first Asterisks settings row to exist and be enabled. SetMainPhone picks the user phone
 * flagged IsMain, which Call uses as the operator number and ChangeStatus requires before storing
 * the operator's status row, which GetStatus then reads.
 */
using AlraNix.API.Domain.Services;
using AlraNix.Domain;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Web.API.Controllers.Base;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace AlraNix.Web.API.Controllers
{
    [Authorize]
    public class AsteriskController : BaseController<IAsteriskService>
    {
        /// <summary>
        /// Filled by Call as {0} the settings path, {1} the caller's main phone and {2} the dialled
        /// number; for example path "P", main phone "101" and client "5551234" give
        /// "P/api/c2c.php?operator=101&amp;client=5551234".
        /// </summary>
        private const string callAddrTemplate = "{0}/api/c2c.php?operator={1}&client={2}";


        public AsteriskController(IAsteriskService service, AlraNixDataContext dc) : base(service, dc)
        {
            // ORs TLS 1.2 into the process-wide protocol set on every construction, keeping
            // protocols already enabled, so the WebRequest in Call can negotiate it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        [HttpGet("getphoneroute")]
        [Authorize(Roles = "editsettings")]
        public IActionResult GetPhoneRoute(string client, string id, string type = "plain")
        {
            IActionResult dataResult;
            // Only the exact string "True" enables the endpoint; any other value, or no such row,
            // falls to the else branch and throws 403.
            if (DataContext.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True"))
            {
                // Sets the inherited mediaType to the requested type before HttpResponseMessage
                // builds the result, matching the type passed to GetRouteString.
                mediaType = type;
                try
                {
                    var route = Service.GetRouteString(DataContext, client, type);
                    dataResult = HttpResponseMessage(HttpStatusCode.OK, route);
                }
                catch (ArgumentException ex)
                {
                    // Argument errors from the service become 400 carrying their message; any
                    // other exception becomes 500 with an empty message, so no detail leaks.
                    throw new HttpResponseException(HttpStatusCode.BadRequest, "", ex.Message);
                }
                catch (Exception)
                {
                    throw new HttpResponseException(HttpStatusCode.InternalServerError, "");
                }
            }
            else
                throw new HttpResponseException(HttpStatusCode.Forbidden, "");

            return dataResult;
        }

        [Authorize(Roles = "editsettings")]
        [HttpGet("phonecall")]
        public IActionResult PhoneCall(string client, string ext, string id)
        {
            if (DataContext.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True"))
            {
                // The service reports success as a bool, mapped to 200 or 400; when the flag is
                // off the action returns 403 rather than throwing.
                var result = Service.IncomingCall(DataContext, client, ext, id);
                return result
                    ? Ok()
                    : BadRequest();
            }

            return StatusCode(403);
        }

        [Authorize(Roles = "editsettings")]
        [HttpGet("whoanswered")]
        public IActionResult WhoAnswered(string @operator, string client, string id)
        {
            if (DataContext.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True"))
            {
                // The service takes client and id before the operator, unlike the query order.
                var result = Service.CallAccepted(DataContext, client, id, @operator);
                return result
                    ? Ok()
                    : BadRequest();
            }

            return StatusCode(403);
        }

        [HttpPost("call")]
        public IActionResult Call([FromBody] dynamic body)
        {
            string phone = null;
            try
            {
                // Any failure reading body.phone.Value, such as a missing phone property or a null
                // body, ends in the catch below as a 400 with the invalid-number message.
                phone = body.phone.Value;
            }
            catch (Exception)
            {
                throw new HttpResponseException(
                    HttpStatusCode.BadRequest,
                    ResourceHelper.GeneralResource("Asterisk.InvalidPhoneNumber"));
            }

            // An empty or null value read successfully is rejected here, as is any value
            // PhoneHelper does not accept.
            if (string.IsNullOrEmpty(phone) || !PhoneHelper.IsValidPhoneNumber(phone))
            {
                return BadRequest(ResourceHelper.GeneralResource("Asterisk.InvalidPhoneNumber"));
            }

            using (var dc = new AlraNixDataContext())
            {
                // Only users whose role type is Executor may place calls; all others get 403
                // before any settings are read.
                var role = dc.Roles.FirstOrDefault(r => r.Id == identity.RoleId);
                if (role.TypeId != (int)AlraNix.Domain.Enums.RoleType.Executor)
                    return StatusCode(403);

                var settings = dc.Asterisks.FirstOrDefault();
                var asteriskFlag = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

                if (settings == null || !settings.IsEnabled || !asteriskFlag)
                {
                    throw new HttpResponseException(
                        HttpStatusCode.BadRequest,
                        ResourceHelper.GeneralResource("Asterisk.IntregrationDisabled"));
                }

                // A null IsMain counts as not main, so only an explicit true qualifies as the
                // caller's number.
                var currentUserPhone = dc.UserPhones
                    .FirstOrDefault(p => p.UserId == identity.Id && p.IsMain.HasValue && p.IsMain.Value);

                if (currentUserPhone == null)
                {
                    throw new HttpResponseException(
                        HttpStatusCode.BadRequest,
                        ResourceHelper.GeneralResource("Asterisk.MainPhoneNotSet"));
                }

                // Numbers PhoneHelper marks as extensions lose every "ext" occurrence, so "ext101"
                // becomes "101"; other numbers go into the query unchanged.
                var path = string.Format(callAddrTemplate, settings.Path,
                    PhoneHelper.IsExtPhoneNumber(currentUserPhone.Phone)
                        ? Regex.Replace(currentUserPhone.Phone, "ext", "")
                        : currentUserPhone.Phone,
                    PhoneHelper.IsExtPhoneNumber(phone)
                        ? Regex.Replace(phone, "ext", "")
                        : phone);

                // The remote endpoint is called with HTTP Basic credentials taken from the stored
                // settings.
                var encodedHeader = CreateEncodedHeader(settings.Login, settings.Password);

                WebRequest req = WebRequest.Create(path);
                req.Method = "GET";
                req.Headers.Add("Authorization", encodedHeader);
                // GetResponse throws WebException for error status codes; the general catch
                // disposes any response it carries before turning the exception into a 400 with
                // its message.
                try
                {
                    using (HttpWebResponse response1 = (HttpWebResponse)req.GetResponse())
                    {
                        // Success codes other than 200, such as 204, are also treated as failure
                        // and reported with the remote status description.
                        if (response1.StatusCode != HttpStatusCode.OK)
                        {
                            throw new HttpResponseException(HttpStatusCode.BadRequest, response1.StatusDescription);
                        }
                    }
                }
                catch (HttpResponseException)
                {
                    // Rethrowing here keeps the 400 raised above from being rewrapped by the
                    // general catch below.
                    throw;
                }
                catch (Exception e)
                {
                    (e as WebException)?.Response?.Dispose();
                    throw new HttpResponseException(HttpStatusCode.BadRequest, e.Message);
                }
            }

            // Success is reported only after the remote endpoint answered with 200.
            return Ok(new { success = true });
        }

        [HttpPost("setmainphone")]
        public IActionResult SetMainPhone([FromBody] dynamic body)
        {
            int phoneId = 0;
            try
            {
                // A missing or non-numeric id returns 400 with no message; an id of 0 clears the
                // main phone without setting a new one.
                phoneId = (int)body.id.Value;
            }
            catch (Exception)
            {
                return BadRequest();
            }

            using (var dc = new AlraNixDataContext())
            {
                var settings = dc.Asterisks.FirstOrDefault();
                var asteriskFlag = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

                if (settings == null || !settings.IsEnabled || !asteriskFlag)
                {
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntregrationDisabled"));
                }

                var currentUser = dc.Users.First(u => u.Id == identity.Id);

                var userRole = dc.Roles.First(x => x.Id == identity.RoleId);
                // Both company lookups feed the prefix test below, where a user company path "A/B"
                // starts with an own company path "A" and passes.
                var selfCompany = dc.Companies
                    .SingleOrDefault(c => c.Id == identity.CompanyId)
                    .Path;
                var userCompany = dc.Companies
                    .SingleOrDefault(c => c.Id == currentUser.CompanyId)
                    .Path;
                // && binds tighter than ||, so the company-path test only qualifies
                // editowncompanyusers; without any of these permissions nothing is changed and the
                // action still returns success.
                if (userRole.HasPermissionCache("editusers") ||
                    userRole.HasPermission(dc, "editmyaccount") ||
                    userRole.HasPermissionCache("editowncompanyusers") &&
                    userCompany.StartsWith(selfCompany))
                {
                    // A nonzero id must belong to the current user's own phones.
                    if (phoneId != 0 && !currentUser.UserPhones.Any(p => p.Id == phoneId))
                    {
                        return BadRequest(ResourceHelper.GeneralResource("User.PhoneNotFound"));
                    }

                    // Clearing every current main flag first means at most one phone stays main
                    // after this user's changes are saved.
                    foreach (var x in currentUser.UserPhones.Where(x => x.IsMain.GetValueOrDefault()))
                    {
                        x.IsMain = false;
                    }

                    if (phoneId != 0)
                    {
                        var phone = dc.UserPhones.First(p => p.Id == phoneId);
                        phone.IsMain = true;
                    }

                    // One SubmitChanges saves the cleared flags and the new main phone together.
                    dc.SubmitChanges();
                }
            }

            return Ok(new { success = true });
        }

        private string CreateEncodedHeader(string login, string password)
        {
            // Joins login and password with a colon before encoding, so login "a" and password "b"
            // encode "a:b", then prefixes the result with "Basic ".
            string encodedData = $"{login}:{password}".ToBase64String();
            return $"Basic {encodedData}";
        }

        [HttpPost("changestatus")]
        public IActionResult ChangeStatus([FromBody] dynamic status)
        {
            // Only principals in the callcentreoperator role may change status; others get 403.
            if (!principal.IsInRole("callcentreoperator"))
            {
                return StatusCode(403);
            }

            int operatorStatus = (int)status.status.Value;
            // The requested value is compared with the largest value defined in
            // OperatorStatusEnum, and anything above it is rejected as unknown.
            if (operatorStatus > Enum.GetValues(typeof(OperatorStatusEnum)).Cast<int>().Max())
            {
                return BadRequest(ResourceHelper.GeneralResource("Asterisk.UnknownStatus"));
            }

            using (var dc = new AlraNixDataContext())
            {
                var settings = dc.Asterisks.FirstOrDefault();
                var asteriskFlag = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

                if (settings == null || !settings.IsEnabled || !asteriskFlag)
                {
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntegrationDisabled"));
                }

                if (string.IsNullOrEmpty(settings.Path))
                {
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.EmptyPath"));
                }

                var currentUser = dc.Users.First(u => u.Id == identity.Id);

                // A missing main phone is reported as 200 with success false and a message, not as
                // an error status.
                if (!currentUser.UserPhones.Any(x => x.IsMain.GetValueOrDefault()))
                {
                    return Ok(new { success = false, message = ResourceHelper.GeneralResource("Asterisk.MainPhoneNotSet") });
                }

                var currentStatus = dc.OperatorStatus.FirstOrDefault(s => s.UserId == currentUser.Id);

                if (currentStatus != null)
                {
                    // Status and Changed are only touched when the value differs, so resending the
                    // current status leaves the change set empty and no save occurs.
                    if (currentStatus.Status != operatorStatus)
                    {
                        currentStatus.Status = operatorStatus;
                        currentStatus.Changed = DateTime.Now;
                    }
                }
                else
                {
                    currentStatus = new OperatorStatus
                    {
                        Status = operatorStatus,
                        Changed = DateTime.Now,
                        UserId = currentUser.Id
                    };
                    dc.OperatorStatus.Add(currentStatus);
                    // A new row is saved at once, so the change-set check below finds nothing
                    // pending for it.
                    dc.SubmitChanges();
                }

                try
                {
                    // Saves only when updates or inserts are pending; a failed save returns 500
                    // with the exception message.
                    var changeList = dc.GetChangeSet();
                    if (changeList.Inserts.Count > 0 || changeList.Updates.Count > 0)
                    {
                        dc.SubmitChanges();
                    }
                }
                catch (Exception ex)
                {
                    return HttpResponseMessage(HttpStatusCode.InternalServerError, ex.Message);
                }

                return Ok(new { success = true });
            }
        }

        [HttpGet("getstatus")]
        public IActionResult GetStatus()
        {
            if (!principal.IsInRole("callcentreoperator"))
            {
                return StatusCode(403);
            }

            using (var dc = new AlraNixDataContext())
            {
                var settings = dc.Asterisks.FirstOrDefault();
                var asteriskFlag = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

                if (settings == null || !settings.IsEnabled || !asteriskFlag)
                {
                    return BadRequest(ResourceHelper.GeneralResource("Asterisk.IntregrationDisabled"));
                }

                var currentStatus = dc.OperatorStatus.FirstOrDefault(s => s.UserId == identity.Id);

                if (currentStatus == null)
                {
                    // A user with no stored row is reported as Stop; otherwise the stored integer
                    // status is returned as is.
                    return Ok(OperatorStatusEnum.Stop);
                }

                return Ok(currentStatus.Status);
            }
        }
    }
}
