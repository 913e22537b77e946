/*
 * Answers requests from an Asterisk telephony server by picking the staff phones a caller should
 * reach and by pushing incoming-call and call-accepted notices over a SignalR hub. Callers are
 * matched to stored user phones through the variants from PreparePhoneNumberToSearch. A route tied
 * to a user's phone wins first, then a route for that user's company, then the default route. Each
 * public method works on the data context the caller passes in. The class itself holds only the
 * hub context and the shared connection storage, which turns user ids into SignalR connection ids.
 */
using AlraNix.API.Domain.Hubs;
using AlraNix.API.Domain.Storage;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace AlraNix.API.Domain.Services
{
    public partial class AsteriskService : IAsteriskService
    {
        /// <summary>
        /// Pushes messages to connected browser clients; its sends are not awaited here.
        /// </summary>
        private readonly IHubContext<AsteriskHub> _hubContext;

        /// <summary>
        /// Shared singleton, so every instance of this service sees the same user-to-connection
        /// map.
        /// </summary>
        private AsteriskConnectionStorage _connections = AsteriskConnectionStorage.Instance;

        public AsteriskService(IHubContext<AsteriskHub> hubContext)
        {
            _hubContext = hubContext;
        }

        #region IAsteriskService Members

        /// <summary>
        /// Keeps non-default routes whose user owns any search variant of the number, ordered by
        /// user Id so that FirstOrDefault picks the route of the lowest user id.
        /// </summary>
        private IQueryable<AsteriskRoute> FilterRoutes(AlraNixDataContext dc, string phoneNumber)
        {
            var searchNumbers = phoneNumber.PreparePhoneNumberToSearch();
            return dc.AsteriskRoutes
                .Where(item => !item.IsDefault && item.User != null && item.User.UserPhones.Select(p => p.Phone).Any(p => searchNumbers.Contains(p)))
                .OrderBy(item => item.User.Id);
        }

        /// <summary>
        /// Output format is chosen by type, compared case-insensitively with "plain"; any other
        /// value gives JSON.
        /// </summary>
        private string RouteString(Company company, IEnumerable<string> phones, string type)
        {
            string routeString = "";

            // With no company the phones are ignored and only a not-found marker is returned, as
            // "not_found" or {"found":false}.
            if (company == null)
            {
                if (type.ToLower() == "plain")
                {
                    routeString = "not_found";
                }
                else
                {
                    routeString = JsonConvert.SerializeObject( new { found = false });
                }
                return routeString;
            }

            // FullName is preferred and Name is the fallback, reduced by AlphaNumeric in both
            // cases.
            string firm = string.IsNullOrEmpty(company.FullName) ? company.Name.AlphaNumeric() : company.FullName.AlphaNumeric(); ;

            if (type.ToLower() == "plain")
            {
                routeString = string.Format("{0},{1},{2}", firm, firm.Translit(), string.Join("-", phones));
            }
            else
            {
                routeString = JsonConvert.SerializeObject(new { firm = firm, firmEn = firm.Translit(), routeFound = true, phones = phones });
            }
            // Every "ext" substring is removed from the whole string. For example, phones
            // ["ext101","ext102"] in plain mode give "firm,translit,ext101-ext102", which becomes
            // "firm,translit,101-102".
            routeString = Regex.Replace(routeString, "ext", "");

            return routeString;
        }

        #endregion

        #region IAsteriskService Members


        /// <summary>
        /// Only the first Asterisk row is consulted; a missing or disabled row rejects every
        /// password.
        /// </summary>
        public bool CheckPassword(AlraNixDataContext dc, string password)
        {
            Asterisk asterisk = dc.Asterisks.FirstOrDefault();
            if (asterisk == null || !asterisk.IsEnabled)
            {
                return false;
            }

            // The password arrives Base64-encoded and is decoded before it is compared with the
            // stored value.
            password = StringExtensions.FromBase64String(password, null);

            return asterisk.Password == password ? true : false;
        }

        #endregion

        #region IAsteriskService Members


        /// <summary>
        /// Resolves a route for the calling number and formats its company and executor phones as
        /// plain text or JSON.
        /// </summary>
        public string GetRouteString(AlraNixDataContext dc, string client, string type)
        {
            if (string.IsNullOrEmpty(client))
            {
                // An empty or null client number is rejected with an exception rather than a
                // not-found result.
                throw new ArgumentException();
            }

            // A leading space is turned into '+', so " 79001234567" is searched as "+79001234567".
            if (client.StartsWith(" "))
            {
                client = "+" + client.Remove(0, 1);
            }

            Company company = null;
            AsteriskRoute defaultRoute = dc.AsteriskRoutes
                .Where(r => r.IsDefault)
                .FirstOrDefault();

            AsteriskRoute routeByPhone = FilterRoutes(dc, client).FirstOrDefault();
            IEnumerable<string> phonesIds;

            // With no user-phone route, the number is looked up among all user phones to find the
            // owner's company.
            if (routeByPhone == null)
            {
                var clientPhones = client.PreparePhoneNumberToSearch();
                UserPhone search = dc.UserPhones
                    .Where(item => clientPhones.Contains(item.Phone))
                    .FirstOrDefault();
                if (search != null
                    && search.User != null
                    && search.User.Company != null)
                {
                    company = search.User.Company;

                    // This is a company-wide route, one with no specific client user.
                    routeByPhone = dc.AsteriskRoutes
                        .Where(item => item.Company == company
                            && item.ClientUserId == null)
                        .FirstOrDefault();

                    if (routeByPhone == null)
                    {
                        routeByPhone = defaultRoute;
                    }
                }
                else
                {
                    // When the owner or the owner's company is unknown, company stays null, so
                    // RouteString reports not found even though the default route is resolved.
                    routeByPhone = defaultRoute;
                }
            }
            else
            {
                company = routeByPhone.Company;
            }

            phonesIds = ExecutorsPhones(dc, routeByPhone);

            return RouteString(company, phonesIds, type);
        }

        /// <summary>
        /// Returns false on invalid input or on a missing service; otherwise it sends an
        /// incomingCall message to the connections of the users owning the called numbers and
        /// returns true.
        /// </summary>
        public bool IncomingCall(AlraNixDataContext dc, string client, string ext, string callerid)
        {
            // Validate phones
            if (ext == null || string.IsNullOrEmpty(client) || string.IsNullOrEmpty(callerid))
            {
                return false;
            }

            callerid = callerid.AlphaNumeric();

            if (client.StartsWith(" "))
            {
                client = "+" + client.Remove(0, 1);
            }
            if (!client.IsValidPhoneNumber())
            {
                return false;
            }

            List<string> phonesToSearch = new List<string>();
            // ext may list several called numbers separated by commas. Each entry becomes one or
            // more search forms, and entries that fit no form are skipped.
            foreach (var e in ext.Split((",").ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                var number = e;
                if (e.StartsWith(" "))
                {
                    number = string.Format("+{0}", e.Remove(0, 1));
                }
                // An entry that fails IsValidPhoneNumber is retried as "ext" plus the raw entry
                // and is kept only if it is a valid extension.
                if (!number.IsValidPhoneNumber())
                {
                    number = string.Format("ext{0}", e);
                    if (!number.IsExtPhoneNumber())
                    {
                        continue;
                    }
                    phonesToSearch.Add(number);
                    continue;
                }

                if (number.IsExtPhoneNumber())
                {
                    phonesToSearch.Add(number);
                }
                else
                {
                    string prefix = "";
                    string crq = "";

                    if (!number.TryDecomposePhoneNumber(out prefix, out crq))
                    {
                        continue;
                    }
                    // Prefixes 8 and +7 are the same number in two notations, so both forms are
                    // searched and a phone stored either way matches.
                    if (prefix == "8" || prefix == "+7")
                    {
                        phonesToSearch.Add(string.Format("+7{0}", crq));
                        phonesToSearch.Add(string.Format("8{0}", crq));
                    }
                    else
                    {
                        phonesToSearch.Add(number);
                    }
                }
            }

            if (phonesToSearch.Count == 0)
            {
                return false;
            }

            // Only phones flagged IsMain count. The resulting UserIds choose which users'
            // connections receive the notice.
            var userIds = dc.UserPhones
                .SelectMany(phone => dc.Users, (phone, user) => new { phone, user })
                .Where(h => phonesToSearch.Contains(h.phone.Phone) && h.phone.IsMain.HasValue && h.phone.IsMain.Value)
                .Select(h => h.phone.UserId);
            
            IEnumerable<string> ids = _connections.GetConnectionIds(userIds);

            // The caller card comes first from a user-phone route; ClientCompanyId is read with
            // .Value, so a matched route needs it set.
            var clientFirm = FilterRoutes(dc, client)
                .Select(r => new ClientCardView()
                {
                    CompanyId = r.ClientCompanyId.Value,
                    CompanyName = r.Company.Name,
                    ServiceId = r.Company.ServiceCompanies.Select(s => s.ServiceId).FirstOrDefault(),
                    ContactId = r.User != null ? r.User.Id : 0,
                    ContactName = r.User != null ? r.User.Name : "",
                    TaskType = 0,
                    Phone = client,
                    TimeStamp = DateTime.Now
                })
                .FirstOrDefault();

            string message = string.Empty;

            // If users assigned to client by mask route not found then search exact number in all users
            if (clientFirm == null)
            {
                var clientPhones = client.PreparePhoneNumberToSearch();
                UserPhone search = dc.UserPhones
                    .Where(item => clientPhones.Contains(item.Phone))
                    .FirstOrDefault();
                if (search != null 
                    && search.User != null 
                    && search.User.Company != null)
                {
                    clientFirm = new ClientCardView()
                    {
                        CompanyId = search.User.Company.Id,
                        CompanyName = search.User.Company.Name,
                        ServiceId = search.User.Company.ServiceCompanies.Select(s=>s.ServiceId).FirstOrDefault(),
                        ContactId = search.User.Id,
                        ContactName = search.User.Name,
                        Phone = client,
                        TimeStamp = DateTime.Now
                    };
                }
            }

            if (clientFirm != null)
            {
                // A route without a user gets the first user of the company as contact, or a
                // resource text when the company has none.
                if (clientFirm.ContactId == 0)
                {
                    var contact = dc.Users
                        .FirstOrDefault(u => u.Company.Id == clientFirm.CompanyId);

                    if (contact == null)
                        clientFirm.ContactName = ResourceHelper.GeneralResource("Company.UsersNotSetOnCompany");
                    else
                    {
                        clientFirm.ContactId = contact.Id;
                        clientFirm.ContactName = contact.Name;
                    }
                }

                TaskType defaultTaskType = dc.TaskTypes
                    .FirstOrDefault(t => t.IsStandart);
                if (defaultTaskType != null)
                {
                    clientFirm.TaskType = defaultTaskType.Id;
                }

                int asteriskServiceId;
                int asteriskTypeId;
                // Unset or unparsable settings leave 0, which disables the override below.
                int.TryParse(ConfigurationHelper.AppSettings["AsteriskServiceId"], out asteriskServiceId);
                int.TryParse(ConfigurationHelper.AppSettings["AsteriskTypeId"], out asteriskTypeId);

                // The configured service replaces the company's first service only if the company
                // actually has it.
                if (asteriskServiceId > 0)
                {
                    bool companyHasService = dc.ServiceCompanies.Any(s => s.ServiceId == asteriskServiceId && s.CompanyId == clientFirm.CompanyId);
                    if (companyHasService)
                    {
                        clientFirm.ServiceId = asteriskServiceId;
                    }
                }

                // The configured task type applies only if the chosen service supports it;
                // otherwise the standard type stays.
                if (asteriskTypeId > 0)
                {
                    bool serviceHasType = dc.ServiceTaskTypes.Any(s => s.ServiceId == clientFirm.ServiceId && s.TaskTypeId == asteriskTypeId);
                    if (serviceHasType)
                    {
                        clientFirm.TaskType = asteriskTypeId;
                    }
                }

                clientFirm.Id = callerid;

                // Without any service the call is dropped silently: nothing is sent and false is
                // returned.
                if (!clientFirm.ServiceId.HasValue)
                {
                    return false;
                }

                message = JsonConvert.SerializeObject(clientFirm,
                                                            new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            }

            else
                
            {
                // An unknown caller still notifies the operators, with an error text that names
                // the called number.
                message = JsonConvert.SerializeObject(new { callerid = callerid, callee = client, errorText = string.Format(ResourceHelper.GeneralResource("Asterisk.RouteRuleNotFound"), client) },
                                                                        new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            }
            _hubContext.Clients.Clients(ids).SendAsync("incomingCall", message);

            return true;
        }

        /// <summary>
        /// operatorPhone must not be null, since its Length is read first. Numbers shorter than 10
        /// characters that are not already extensions are treated as extensions, so "101" is
        /// searched as "ext101".
        /// </summary>
        public bool CallAccepted(AlraNixDataContext dc, string client, string id, string operatorPhone)
        {
            List<string> phonesToSearch = new List<string>();
            if (operatorPhone.Length < 10 && !operatorPhone.IsExtPhoneNumber())
            {
                phonesToSearch.Add(string.Format("ext{0}", operatorPhone));
            }
            else if (operatorPhone.IsExtPhoneNumber())
            {
                // If no branch matches, the search list stays empty and the broadcast carries an
                // empty user list.
                phonesToSearch.Add(operatorPhone);
            }
            else if (operatorPhone.IsIntPhoneNumber())
            {
                phonesToSearch.AddRange(operatorPhone.PreparePhoneNumberToSearch());
            }
            //prepare user ids for signalr PM
            var userIds = dc.UserPhones
                .Where(p => phonesToSearch.Contains(p.Phone))
                .Select(p => p.UserId);
            id = id.AlphaNumeric();
            //send message to all signalr connections with user ids
            _hubContext.Clients.All.SendAsync("callAccepted", id, userIds.ToList());

            return true;
        }

        #endregion
    }
}
