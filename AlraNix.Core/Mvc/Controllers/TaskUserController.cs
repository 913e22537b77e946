/*
 * Serves the popup user-selection tables (executors, executors in a group, observers,
 * coordinators, possible coordinators, creators) on top of the generic TableController pipeline
 * for User rows. Each public Select action reads request parameters, sets the SelectMode field,
 * builds a query-string suffix and hands over to SelectUsers, which picks assets and templates and
 * calls ProcessTable; the overrides here then supply filter conditions, mode-specific filtering,
 * search, ordering, row projection and row templates. SelectMode and
 * ExecutorsIsAvailableDictionary are per-request state: Order fills the dictionary and
 * ConvertQueryToResult reads it, so Order has to run first for availability to show. Saved filters
 * are read and written with raw SQL against the Filter table, keyed by page name, owner and the
 * fixed action "select".
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Xml;
using System.Xml.Linq;
using AlraNix.Common.Filter;
using AlraNix.Domain.Filters;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.ViewHelpers;
using AlraNix.Common.Helpers;
using System.Collections.Specialized;
using System.Linq.Expressions;
using AlraNix.Common.Table;
using SqlException = System.Data.Common.DbException;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Domain.Filters.UserFilter;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using LinqKit;

namespace AlraNix.Mvc.Controllers
{

  
	/// <summary>
	/// Table controller over User whose filtering, ordering and row shape all switch on the
	/// SelectMode chosen by the action that was called.
	/// </summary>
	[Security]
    public class TaskUserController : TableController<AlraNixDataContext,User>
    {
        /// <summary>
        /// SelectMode is set by each public Select action before SelectUsers runs.
        /// ExecutorsIsAvailableDictionary maps user id to availability at the deadline: true or
        /// false from a confirmed schedule, null for an unconfirmed schedule or no schedule;
        /// CalculateExecutorsIsAvailable replaces it wholesale.
        /// </summary>
        private SelectMode SelectMode;  private Dictionary<int, bool?> ExecutorsIsAvailableDictionary = new Dictionary<int, bool?>();
        /// <summary>
        /// Rebuilds Filter from scratch on every call. Fixed conditions come first, then one
        /// condition per custom user field the current role may see; render decides whether the
        /// service choice list is loaded.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // First throws if the signed-in user's row is missing, so this method needs a valid
            // Identity.
            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;

            // Field permissions for the current role are loaded once and checked in memory in the
            // loop below.
            var permissions = dc.UserFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();


            int serviceId = 0;
            // A missing or non-numeric tb_serviceid leaves serviceId at 0, which skips the service
            // lookup and falls back to the system-role condition.
            int.TryParse(State["tb_serviceid"], out serviceId);
            Filter = new Filter<User>();
            Filter.Conditions.Add(new NumericFilterCondition<User>("Id", "Id"));
            Filter.Conditions.Add(new StringFilterCondition<User>("Name", ResourceHelper.GeneralResource("User.Name")));
            Filter.Conditions.Add(new StringFilterCondition<User>("Login", ResourceHelper.GeneralResource("User.Login")));
            // SingleOrDefault gives null when no service has that id, so an unknown id behaves
            // like no service.
            var service = serviceId > 0 ? dc.Services.SingleOrDefault(s => s.Id == serviceId) : null;
            if (service != null)
            {     
                // With a service chosen, the role choices are the roles used in that service's
                // workflows, so the role filter works on service roles; the service id is passed
                // so the condition can match against it.
                Filter.Conditions.Add(new ServiceRoleFilterCondition("RoleId", ResourceHelper.GeneralResource("User.ServiceRole"), (service.GetWorkflowRoles( service.GetListWorkflow(dc))).Select(m => m.Role).AsQueryable(), serviceId));
            }
            else
            {
                Filter.Conditions.Add(new SelectFilterCondition<User>("RoleId", ResourceHelper.GeneralResource("User.SystemRole"), dc.Roles.OrderBy(r => r.SortOrder)));
            }
            // The service choice query is only built when the filter is rendered; otherwise the
            // condition gets null instead of a choice list.
            IQueryable<Service> services = null;
            if (render)
            {
                services = dc.Services.OrderBy(s => s.OrderNumber);
            }
            Filter.Conditions.Add(new ServiceFilterConditionNew<User>("Service.Path", ResourceHelper.GeneralResource("User.DefaultService"), services, "service.ivp/Search"));
            var companies = dc.Companies.OrderBy(c => c.FullName);
            // Users without the showusersall role only get companies whose Path begins with their
            // own company's Path, e.g. own path "1/4/" keeps "1/4/" and "1/4/9/" but not "1/5/".
            if (!Principal.IsInRole("showusersall"))
            {
                var path = dc.Users.Single(u => u.Id == Identity.Id).Company.Path;
                // OrderBy is applied again because Where returns an IQueryable that the ordered
                // variable cannot hold without it.
                companies = companies.Where(c => c.Path.StartsWith(path)).OrderBy(c => c.FullName);
            }
            Filter.Conditions.Add(new CompanyFilterCondition<User>("Company.Path", ResourceHelper.GeneralResource("User.Department"), companies, "Path", "FullName"));
            Filter.Conditions.Add(new StringFilterCondition<User>("Phone", ResourceHelper.GeneralResource("User.Phone")));
            Filter.Conditions.Add(new StringFilterCondition<User>("MobilePhone", ResourceHelper.GeneralResource("User.MobilePhone")));
            Filter.Conditions.Add(new StringFilterCondition<User>("Position", ResourceHelper.GeneralResource("User.Position")));
            Filter.Conditions.Add(new BoolFilterCondition<User>("IsArchive", ResourceHelper.GeneralResource("User.IsArchive")));


            // All combo-box options are fetched once and split per field in memory inside the
            // loop, instead of one query per Select field.
            List<UserFieldComboBox> userFieldComboBoxes = dc.UserFieldComboBoxes.ToList();
            // A field is offered when the role has no permission row for it, or has a row for it
            // with Deny false; a field whose only row has Deny true is hidden.
            foreach (UserField userField in dc.UserFields.ToList().Where(x =>
                         permissions.All(p => p.FieldId != x.Id)
                         || permissions.Any(p => p.FieldId == x.Id && p.Deny == false)))
            {
                switch (userField.FieldType)
                {
                    case FieldType.Bool:
                        // Custom-field condition keys are "Data_" plus the field id, e.g. field 7
                        // gives "Data_7", and all of them share the additional-fields group
                        // heading.
                        Filter.Conditions.Add(new XmlBoolFilterUserCondition(dc, "Data_" + userField.Id, userField.Name,
                            "additional filtertype"){GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields")});
                        break;
                    case FieldType.Numeric:
                        Filter.Conditions.Add(new XmlNumericFilterUserCondition(dc, "Data_" + userField.Id,
                            userField.Name, "additional filtertype")
                            {GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields")});
                        break;
                    case FieldType.Date:
                        // Date fields get the current user's time zone so date values are compared
                        // in that zone.
                        Filter.Conditions.Add(new XmlDateFilterUserCondition(dc, "Data_" + userField.Id, userField.Name, Identity.GetTimeZoneInfo(),
                            "additional filtertype"){GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields")});
                        break;
                    case FieldType.Select:
                        if (dc.UserFields.FirstOrDefault(ttf => ttf.Id == userField.Id) != null)
                        {
                            // Options are the preloaded combo-box rows for this field, keyed by
                            // option Id with the option Name as label.
                            Filter.Conditions.Add(new UserComboBoxFolterCondition(dc, "Data_" + userField.Id, userField.Name,
                                userFieldComboBoxes.Where(p => p.FieldId == userField.Id).ToDictionary(p => p.Id, p => p.Name),
                                "additional filtertype"){GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields")});

                        }

                        break;
                    // String and Text fields share the same string condition; field types not
                    // listed here add no condition.
                    case FieldType.String:
                    case FieldType.Text:
                        Filter.Conditions.Add(new XmlStringFilterUserCondition(dc, "Data_" + userField.Id, userField.Name,
                            "additional filtertype"){GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields")});
                        break;
                }
            }
        }

        /// <summary>
        /// Loads default table state from the configurator XML, preferring a default-state block
        /// for the current ActionKey over the generic one, then keeps the last used service from
        /// the stored state.
        /// </summary>
        protected override void InitDefaultState()
        {
            if (Configurator != null)
            {
                var defaultState = Configurator.SelectSingleNode("/configurator/table[@action='" + ActionKey + "']/default-state") ?? Configurator.SelectSingleNode("/configurator/table/default-state");
                // With no default-state block at all the method returns here, so DefaultState
                // stays untouched and the stored tb_serviceid below is not copied either.
                if (defaultState == null)
                    return;
                // Cleared first so keys from an earlier default set do not survive alongside the
                // configured ones.
                DefaultState.Clear();
                foreach (XmlElement item in defaultState.SelectNodes("add"))
                {
                    // Each add element becomes one entry, key from its key attribute and value
                    // from its text; a repeated key keeps the last value.
                    this.DefaultState[item.GetAttribute("key")] = item.InnerText;
                }
            }
            // The stored state is looked up by table name plus action key and user id, matching
            // the key LoadState builds.
            var state = Web.Infrastructure.State.StateInitializer.GetState(Name + ActionKey, Identity.Id);
            if (state != null)
            {
                // Carries the service chosen last into the defaults, so resetting to defaults does
                // not lose the current service.
                DefaultState["tb_serviceid"] = state["tb_serviceid"];
            }
        }

        /// <summary>
        /// Executor modes sort by schedule availability at a deadline, after any tb_orderby
        /// ordering; every other mode uses the base ordering.
        /// </summary>
        protected override IQueryable<User> Order(AlraNixDataContext dc, IQueryable<User> query)
        {
            if (SelectMode == SelectMode.Executors || SelectMode == SelectMode.ExecutorsInGroup)
            {
                // The deadline defaults to now. A failed parse leaves MinValue, which is rejected,
                // so bad text also falls back to now.
                var deadline = DateTime.Now;
                if (!string.IsNullOrEmpty(State["tb_deadline"]))
                {
                    DateTime dl;
                    DateTime.TryParse(State["tb_deadline"], out dl);
                    if (dl != DateTime.MinValue)
                    {
                        deadline = dl;
                    }
                }
                IQueryable<User> orderedQuery;
                if (!string.IsNullOrEmpty(State["tb_orderby"]))
                {
                    // tb_orderby is a Dynamic LINQ ordering string applied as is, e.g. "Name
                    // desc".
                    orderedQuery = query.OrderBy(State["tb_orderby"]);
                }
                else
                {
                    orderedQuery = query;
                }
                // When there are no schedule rows at all, availability is not computed and
                // ordering stays in the database query.
                var isSchecduleUse = dc.UserSchedules.Any();
                if (isSchecduleUse)
                {
                    // The unordered query is passed because only its user ids are needed.
                    CalculateExecutorsIsAvailable(dc, query, deadline);
                }
                if (!isSchecduleUse)
                {
                    return orderedQuery;
                }
                else
                {
                    // Materialises the list and ranks available (true) 1, unknown (null) 2,
                    // unavailable (false) 3; the stable LINQ sort keeps the tb_orderby order
                    // inside each rank. Example: A false, B null, C true gives C, B, A. Every id
                    // has a key because CalculateExecutorsIsAvailable adds missing users as null.
                    return orderedQuery.ToList().OrderBy(x => ExecutorsIsAvailableDictionary[x.Id].HasValue ? !ExecutorsIsAvailableDictionary[x.Id].Value ? 3 : 1 : 2).AsQueryable();
                }
            }
            else
            {
                return base.Order(dc,query);
            }
        }

        /// <summary>
        /// Projects users into UserDetails, swapping in the service role when a service is chosen,
        /// then fills availability for executor selection and publishes a user-to-role map for the
        /// view.
        /// </summary>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<User> query)
        {
            var serviceId = 0;
            int.TryParse(State["tb_serviceid"], out serviceId);
            // Taken once so every row's IsBlocked is compared with the same instant.
            var now = DateTime.Now;

            // Pairs each user with one non-deleted membership row for the chosen service; with
            // serviceId 0 it is normally null, so the system role is used.
            var result = query.Select(u => new
            {
                User = u,
                ServiceUser = dc.ServiceUserSimplyViews.FirstOrDefault(su => su.ServiceId == serviceId && !su.IsDeleted && su.UserId == u.Id)
                    
            }).Select(u => new UserDetails
            {
                Id = u.User.Id,
                UserId = u.User.Id,
                CompanyId = u.User.CompanyId,
                RoleId = serviceId > 0 && u.ServiceUser != null ? u.ServiceUser.RoleId : u.User.RoleId,
                Name = u.User.Name,
                Login = u.User.Login,
                Password = u.User.Password,
                Email = u.User.Email,
                Phone = u.User.Phone,
                MobilePhone = u.User.MobilePhone,
                Comments = u.User.Comments,
                ServiceDeskPath = u.User.ServiceDeskPath,
                Rate = u.User.Rate,
                IsArchive = u.User.IsArchive,
                CompanyName = u.User.Company.FullName,
                RoleNameXml = serviceId > 0 && u.ServiceUser != null ? u.ServiceUser.Role.NameXml : u.User.Role.NameXml,
                DefaultServiceId = u.User.DefaultServiceId,
                Position = u.User.Position,
                ManagerName = u.User.GetManagerName(dc),
                CurrentLanguage = u.User.GetLanguage(dc),
                
                TimeZone = u.User.GetTimeZone(dc).ToString(),
                IsBlocked = u.User.BlockedTill.HasValue ? u.User.BlockedTill.Value > now : false,
          

                }).ToList();
            // Only Executors mode copies availability onto rows; in ExecutorsInGroup mode the
            // values affect ordering only.
            if (SelectMode == SelectMode.Executors)
            {
                result.Where(u => ExecutorsIsAvailableDictionary.ContainsKey(u.Id)).ForEach(u =>
                {
                    u.IsAvailable = ExecutorsIsAvailableDictionary[u.Id];
                    // The resource key ends with the bool's text: "User.IsAvailableTitleTrue" or
                    // "User.IsAvailableTitleFalse", and plain "User.IsAvailableTitle" for null,
                    // since null interpolates as empty.
                    u.IsAvailableTitle =
                        ResourceHelper.GeneralResource( $"User.IsAvailableTitle{ExecutorsIsAvailableDictionary[u.Id]}");
                });
            }

            // Example: serviceId 5 and a user with membership role 12 maps that user to 12; with
            // serviceId 0 the user's own RoleId is used. ToDictionary throws if a UserId appears
            // twice in the result.
            var serviceIdRoleId = result.Select(u => new KeyValuePair<int,int?>(u.UserId, u.RoleId)).ToDictionary(x => x.Key, x => x.Value);
           
            ViewData["usersRoles"] = serviceIdRoleId;
            return result.AsQueryable();
        }

        /// <summary>
        /// Applies the filter setting stored in the tb_taskfiltersetting cookie, passing whether
        /// the cookie was present and an empty string when it is not.
        /// </summary>
        protected override void CustomInit(AlraNixDataContext dc)
        {
            var state = Request.Cookies["tb_taskfiltersetting"];
            AlraNix.Domain.Models.Filter.SetCurrentSetting(dc, ViewData, state != null, state != null ? state : string.Empty, Identity.Id, false);
        }

        /// <summary>
        /// Narrows users first by company path for users without showusersall, then by SelectMode
        /// using service membership rows and role permissions; an unknown mode yields no rows.
        /// </summary>
        protected override IQueryable<User> CustomFilter(AlraNixDataContext dc, IQueryable<User> query)
        {
            // The current user's company path is captured for every mode, including ones that
            // ignore it when showusersall is held.
            var user = dc.Users.First(u => u.Id == Identity.Id);
            var path = user.Company.Path;
            if (!Principal.IsInRole("showusersall"))
            {
                query = query.Where(u => u.Company.Path.StartsWith(path));
            }
            
            // Writes "0" back into State so later reads, including the Convert below, see a
            // number; Convert.ToInt32 still throws on non-numeric text.
            if (string.IsNullOrEmpty(State["tb_serviceid"]))
            {
                State["tb_serviceid"] = "0";
            }
            var serviceId = Convert.ToInt32(State["tb_serviceid"]);
            var isFTTArchive = false;
            var showAllUsers = Principal.IsInRole("showusersall");
            // Any positive integer in fttIsArchive lets archived users through in the modes that
            // check it; non-numeric text parses to 0 and keeps them out.
            if (!string.IsNullOrEmpty(State["fttIsArchive"]))
            {
                int fttIsArchive;
                int.TryParse(State["fttIsArchive"], out fttIsArchive);
                isFTTArchive = fttIsArchive > 0;
            }

            var service = dc.Services.SingleOrDefault(s => s.Id == serviceId);
            List<Workflow> workflows = new List<Workflow>();
            if (service != null)
            {
                workflows = service.GetListWorkflow(dc);
            }

            // The RoleName column's format is replaced by the plain {@RoleName} placeholder,
            // dropping any configured format for it.
            if (Columns.Any(c => c.Id == "RoleName"))
            {
                Columns.SingleOrDefault(c => c.Id == "RoleName").Format = "{@RoleName}";
            }

            switch (SelectMode)
            {
                // Executors: users with a non-deleted membership in the chosen service whose role
                // holds permission 401 and whose company is not archived; the archive flag drops
                // only the user IsArchive checks.
                case SelectMode.Executors:
                    query = isFTTArchive ? //Учет фильтра по архиву
                        query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                            .Where(h => h.su.ServiceId == serviceId && !h.su.IsDeleted && !h.su.Company.IsArchive && !h.q.Company.IsArchive
                                && h.su.ServiceId == serviceId && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 401))
                            .Select(h => h.q) :
                            query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                            .Where(h => h.su.ServiceId == serviceId && !h.su.IsDeleted && !h.su.User.IsArchive && !h.su.Company.IsArchive
                                && !h.su.IsDeleted && !h.q.IsArchive && !h.q.Company.IsArchive
                                && h.su.ServiceId == serviceId && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 401))
                            .Select(h => h.q);
                    break;
                case SelectMode.ExecutorsInGroup:
                    // 0 means no group restriction; a missing or invalid tb_executorgroupid stays
                    // 0.
                    var executorGroupId = 0;
                    if (!string.IsNullOrEmpty(State["tb_executorgroupid"]))
                    {
                        int.TryParse(State["tb_executorgroupid"], out executorGroupId);
                    }
                    // Same as executors but without archived users, plus two rules: the current
                    // user is only listed if the membership role also holds permission 402, and a
                    // non-zero group id keeps only members of that executor group. Example: user
                    // 10 viewing, role with 401 but not 402, is left out; user 11 with 401 stays.
                    query = query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                        .Where(h => !h.su.IsDeleted && !h.q.IsArchive && !h.q.Company.IsArchive
                            && h.su.ServiceId == serviceId && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 401)
                            && ((h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 402) && h.su.UserId == Identity.Id)
                                || h.su.UserId != Identity.Id)
                            && (executorGroupId == 0 || h.su.User.ExecutorGroupExecutors.Any(eg => eg.ExecutorGroupId == executorGroupId)))
                        .Select(h => h.q);
                    break;
                case SelectMode.Observers:
                case SelectMode.Coordinators:
                    // Observers and coordinators: any non-deleted membership in the chosen service
                    // with a non-archived company; user IsArchive is not checked, and the company
                    // path limit applies without showusersall.
                    query = !showAllUsers ?
                        query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                            .Where(h => !h.su.IsDeleted && !h.q.Company.IsArchive && h.su.ServiceId == serviceId
                            && h.q.Company.Path.StartsWith(path))
                            .Select(h => h.q) :
                            query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                            .Where(h => !h.su.IsDeleted && !h.q.Company.IsArchive && h.su.ServiceId == serviceId)
                            .Select(h => h.q);
                    break;
                case SelectMode.PossibleCoordinators:
                    // Possible coordinators need no membership join: serviceId 0 or -1 admits
                    // every user, otherwise the user must appear in ServiceUserViews for that
                    // service.
                    query = !Principal.IsInRole("showusersall") ?
                        query.Where(q =>
                        q.Company.Path.StartsWith(path) && (serviceId == 0 || serviceId == -1 || dc.ServiceUserViews.Any(su => su.ServiceId == serviceId && su.UserId == q.Id))) :
                        query.Where(q =>
                        (serviceId == 0 || serviceId == -1 || dc.ServiceUserViews.Any(su => su.ServiceId == serviceId && su.UserId == q.Id)));
                    break;
                case SelectMode.Creators:
                    // Creators: membership roles holding permission 101 in the chosen service; the
                    // four branches are the path limit on or off times the user archive check on
                    // or off.
                    query = !showAllUsers ? //Учет фильтра по архиву
                        (!isFTTArchive ?
                            query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                                .Where(h => !h.su.IsDeleted && !h.q.Company.IsArchive && !h.q.IsArchive && h.su.ServiceId == serviceId
                                    && h.q.Company.Path.StartsWith(path) && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 101))
                                .Select(h => h.q) :
                            query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                                .Where(h => !h.su.IsDeleted && !h.q.Company.IsArchive && h.su.ServiceId == serviceId
                                    && h.q.Company.Path.StartsWith(path) && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 101))
                                .Select(h => h.q)) :
                        (!isFTTArchive ?
                            query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                                .Where(h => !h.su.IsDeleted && !h.q.Company.IsArchive && !h.q.IsArchive && h.su.ServiceId == serviceId
                                    && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 101))
                                .Select(h => h.q) :
                            query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                                .Where(h => !h.su.IsDeleted && !h.q.Company.IsArchive && h.su.ServiceId == serviceId
                                    && h.su.Role.RolePermissions.Any(rp => rp.PermissionId == 101))
                                .Select(h => h.q));
                    break;
                case SelectMode.None:
                    // Any non-deleted membership of a non-archived user in an active company, in
                    // any service when serviceId is 0 or -1; Distinct collapses a user with
                    // several memberships to one row.
                    query = query.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                        .Where(h => !h.su.IsDeleted && !h.su.User.IsArchive && !h.su.Company.IsArchive 
                            && (serviceId == 0 || serviceId == -1 || h.su.ServiceId == serviceId)).Select(h => h.q).Distinct();
                    break;
                case SelectMode.Self:
                    // Self mode returns only the signed-in user.
                    query = query.Where(q => q.Id == Identity.Id);
                    break;
                default:
                    // An always-false predicate gives an empty result that still translates to
                    // SQL.
                    query = query.Where(q => false);
                    break;
            }

            return query;
        }

        protected override NameValueCollection FormatRow(object _entity)
        {
            if (Columns.Any(c => c.Id == "Id"))
            {
                // Publishes the Id column as the fixed column list for the view; it is reassigned
                // for every row with the same value.
                ViewData["FixedColumns"] = Columns.Where(c => c.Id == "Id").ToList();
            }
            var entity = (UserDetails)_entity;
            var row = new NameValueCollection();
            foreach (var column in VisibleColumns)
            {
                switch (column.Id)
                {
                    case "Name":
                        if (ViewData.ContainsKey("excel"))
                        {
                            // Excel output uses the column's ExcelFormat or a bare placeholder, so
                            // no link markup or archive class is exported.
                            row[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
                        }
                        else
                        {
                            if (entity.IsArchive)
                            {
                                // Archived users get class="archive" inserted into each "<a " of
                                // the format, e.g. "<a href=…>" becomes "<a class=\"archive\"
                                // href=…>"; Format must be non-null here.
                                row[column.Id] = (column.Format).Replace("<a ", "<a class=\"archive\" ");
                            }
                            else
                            {
                                row[column.Id] = column.Format;
                            }
                        }
                        break;
                    case "IsAvailable":
                        if (entity.IsAvailable.HasValue)
                        {
                            // The icon file, alt text and second script argument come from the
                            // bool's text, e.g. available True.png and
                            // showUserSchedule(42,'True'); null availability leaves the cell
                            // empty.
                            row[column.Id] = string.Format(
                                "&#160;<img src=\"img/user/available{0}.png\" class=\"icon24\" onclick=\"showUserSchedule({1},'{0}');return false;\" alt=\"{0}\" title=\"{2}\" />",
                                entity.IsAvailable.Value, entity.Id, entity.IsAvailableTitle);
                        }
                        else
                        {
                            row[column.Id] = "";
                        }

                        break;
                    default:
                        row[column.Id] = column.Format ?? "{@" + column.Id + "}";
                        break;
                }
            }
            // The primary key placeholder is added even when its column is hidden, so each row
            // still carries its key.
            if (!String.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
            {
                row[PrimaryKey] = "{@" + PrimaryKey + "}";
            }
            // A RowClass placeholder is added only when the table declares row classes.
            if (HasRowClass)
            {
                row["RowClass"] = "{@RowClass}";
            }

            // Turns cells except IsAvailable into links whose onclick calls addSelectedUsers, with
            // the {0} slot left for the helper to fill.
            TableRowFormatHelper.AddLinksToCell(row, VisibleColumns, ViewData, new List<string>{"IsAvailable"}, string.Empty, "onclick=\"return addSelectedUsers({0})\"");
            return row;
        }

        /// <summary>
        /// After the base fills the data table, prefixes Excel names with a link to the user page
        /// and fills custom-field columns from each user's stored attributes.
        /// </summary>
        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            base.PrepareDataTable(dc, ref dt);
            
            if (dt.Columns.Contains("Name"))
            {
                foreach (DataRow dr in dt.Rows)
                {
   
                    // The service desk base path is read from the signed-in user, not the row's
                    // user, so every row gets the same base.
                    String serviceDeskPath = dc.Users.First(u => u.Id == Identity.Id).GetServiceDeskPath();
                    if (ViewData.ContainsKey("excel") && !String.IsNullOrEmpty(serviceDeskPath))
                    {
                        // Trailing slashes are trimmed so base "sd/" and "sd" both give
                        // "sd/redirect.htm?page=user.ivp/view/42 Name" for Id 42.
                        dr["Name"] = String.Format("{0}/redirect.htm?page=user.ivp/view/{1} {2}", serviceDeskPath.TrimEnd('/'), dr["Id"], dr["Name"]);
                    }
                }
            }

            // Custom-field columns are named "field" plus the field id, the same ids
            // AddCustomColumns gives them.
            foreach (UserField field in dc.UserFields)
            {
                if (dt.Columns.Contains("field" + field.Id.ToString()))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Loads each row's user by Id and writes the field's attribute value;
                        // Single throws if the Id is not found.
                        dr["field" + field.Id.ToString()] = dc.Users.Single(u => u.Id == Convert.ToInt32(dr["Id"])).GetAttribute(field.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Applies free-text search from tb_search, lowercased and trimmed, using a predicate
        /// string generated for User plus Company.FullName, with the search text passed as its
        /// parameter.
        /// </summary>
        protected override IQueryable<User> Search(IQueryable<User> query, DbContext dc)
        {
            if (!String.IsNullOrEmpty(State["tb_search"]))
            {
                query = query.Where(LINQHelper.GenerateSearchString(typeof(User), new[]{ "Company.FullName" }), State["tb_search"].ToLower().Trim());
            }
            return query;
        }

        /// <summary>
        /// Builds the availability map for every user id in the query: unconfirmed schedule gives
        /// null, confirmed schedule gives whether the deadline falls in its working hours, and no
        /// schedule row gives null.
        /// </summary>
        private void CalculateExecutorsIsAvailable(AlraNixDataContext dc, IQueryable<User> query, DateTime deadline)
        {
            // The id query stays deferred, so the schedule lookup below runs as a subquery in the
            // database.
            var idsQuery = query.Select(q => q.Id);
            var ExecutorsIsAvailableQuery = dc.UserSchedules.Where(us => idsQuery.Any(iq => iq == us.UserId));
            // Rows are materialised before calling IsInWorkingHoursWithPeriod, which runs in
            // memory; DistinctBy keeps the first row per user. Example: user 1 confirmed and
            // working at the deadline gives true, user 2 unconfirmed gives null.
            ExecutorsIsAvailableDictionary = ExecutorsIsAvailableQuery.ToList().Select(us => new
            {
                us.UserId,
                IsAvailable = !us.IsConfirmed ? null : us.Schedule.IsInWorkingHoursWithPeriod(deadline),
            }).DistinctBy(x => x.UserId).ToDictionary(x => x.UserId, x => x.IsAvailable);
            // Users with no schedule row at all are added as null, so Order's lookups always find
            // a key.
            foreach (var id in idsQuery.Where(x => !ExecutorsIsAvailableQuery.Any(ea => ea.UserId == x)))
            {
                ExecutorsIsAvailableDictionary.Add(id, null);
            }
        }


        /// <summary>
        /// Appends one column per custom user field the current role may see, keeps a copy of the
        /// columns as they were before, and groups the new ones under the localized
        /// additional-fields heading for the column picker.
        /// </summary>
        private void AddCustomColumns(AlraNixDataContext dc, IList<Column> columns, Boolean excel)
        {

            // Acquire custom fields
            var userFields = dc.UserFields;
            // Dictionary for grouping custom fields
            var customColumnsList = new Dictionary<String, List<Column>>();
            // Acquire defined columns
            var defaultColumns = new List<Column>(this.Columns);
            // The copy is taken before any custom column is added, so the view gets only the
            // predefined columns here.
            ViewData["DefaultColumns"] = defaultColumns;
            string additionalFields = ResourceHelper.GeneralResource("Common.AdditionalFields");
            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;
            var permissions = dc.UserFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();
            // Same visibility rule as in CreateFilterConditions: no permission row, or a row with
            // Deny false.
            foreach (UserField field in dc.UserFields.ToList().Where(x => permissions.All(p => p.FieldId != x.Id) || permissions.Any(p => p.FieldId == x.Id && !p.Deny)))
            {
                
                // Column ids "field" plus the field id match what PrepareDataTable fills; numeric
                // fields get the numeric CSS class.
                var column = new Column
                {
                    Id = "field" + field.Id.ToString(),
                    Title = field.Name,
                    ShortTitle = field.Name,
                    Width = 3,
                    CountTotal = false,
                    Format = "",
                    CssClass = field.FieldType == FieldType.Numeric ? "numeric" : "",
                    ExcelDataType = "",
                    ExcelWidth = 50
                };
                Columns.Add(column);

                // Every custom column lands under the one additional-fields key, creating its list
                // on the first column.
                if (customColumnsList.ContainsKey(additionalFields))
                {
                    customColumnsList[additionalFields].Add(column);
                }
                else
                {
                    customColumnsList.Add(additionalFields, new List<Column> { column });
                }

            }

            ViewData["CustomColumnsList"] = customColumnsList;
        }

        /// <summary>
        /// Lists saved filters for this page and action "select": the user's own filters, plus
        /// shared ones (UserId NULL) that are public or granted through FilterPermission to this
        /// user or their role.
        /// </summary>
        protected override void InitSavedStates()
        {
            try
            {
                SavedStates.Clear();
                using (var dc = new AlraNixDataContext())
                {
                    // Opens the connection only when it is not open yet, since the raw command
                    // needs it open.
                    if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();
                    {
                        var command = dc.Database.GetDbConnection().CreateCommand();
                        command.CommandText = @"SELECT f.""Id"",f.""Name"",f.""UserId"",f.""IsDefault"",f.""NameXml"" FROM ""Filter"" as f WHERE f.""Page"" = @Page AND f.""Action"" = @Action AND ((f.""UserId"" IS NULL AND (f.""IsPublic""=true OR EXISTS(SELECT fp.""Id"" FROM ""FilterPermission"" as fp WHERE fp.""FilterId""=f.""Id"" AND (fp.""UserId"" = @UserId OR fp.""RoleId"" = @RoleId)))) OR f.""UserId"" = @UserId) ORDER BY f.""UserId"" DESC, f.""Name""";
                        LINQHelper.AddWithValue(command.Parameters, "@Page", this.Name);
                        // Without an identity, user and role are both 0.
                        LINQHelper.AddWithValue(command.Parameters, "@UserId", (this.Identity == null ? 0 : (Identity.Id)));
                        LINQHelper.AddWithValue(command.Parameters, "@RoleId", (this.Identity == null ? 0 : (Identity.RoleId)));
                        LINQHelper.AddWithValue(command.Parameters, "@Action", "select");
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Personal filters show their Name; shared ones show the
                                // current-language text from NameXml, or a fixed text when NameXml
                                // is NULL. Public simply means the filter has no owner.
                                this.SavedStates.Add(new(){
                                    Id = reader.GetInt32(0),
                                    Name = reader["UserId"] != DBNull.Value
                                        ? reader.GetString(1)
                                        : reader.IsDBNull(4)
                                            ? "name doesn't exist"
                                            : LINQHelper.GetCurrentLanguageText(XElement.Parse(reader.GetString(4))),

                                    UserId = reader["UserId"] == DBNull.Value ? (int?)null : reader.GetInt32(2),
                                    Public = reader["UserId"] == DBNull.Value,
                                    Default = reader.GetBoolean(3)
                                });
                            }
                        }
                        this.ViewData["SavedStates"] = this.SavedStates;
                    }
                }
            }
            catch (SqlException e)
            {
                // Database errors are recorded in ViewData instead of thrown; SavedStates keeps
                // whatever was read before the failure.
                ViewData.Exceptions.Add(e);
            }
        }

        /// <summary>
        /// Reads service, deadline and executor-group parameters via QueryFormWithReferer and
        /// forwards the non-empty ones as a query-string suffix, e.g. service 5 and group 3 give
        /// "&amp;tb_serviceid=5&amp;tb_executorgroupid=3".
        /// </summary>
        public void SelectExecutors()
        {
            var serviceId = !String.IsNullOrEmpty(RequestHelper.QueryFormWithReferer(Request, "tb_serviceid")) ? $"&tb_serviceid={RequestHelper.QueryFormWithReferer(Request, "tb_serviceid")}" : String.Empty;
            var deadline = !String.IsNullOrEmpty(RequestHelper.QueryFormWithReferer(Request, "tb_deadline")) ? $"&tb_deadline={RequestHelper.QueryFormWithReferer(Request, "tb_deadline")}" : String.Empty;
            var executorGroupId = !String.IsNullOrEmpty(RequestHelper.QueryFormWithReferer(Request, "tb_executorgroupid")) ? $"&tb_executorgroupid={RequestHelper.QueryFormWithReferer(Request, "tb_executorgroupid")}" : String.Empty;
            
            // A non-empty executor group switches to ExecutorsInGroup, which CustomFilter limits
            // to that group's members.
            SelectMode = String.IsNullOrEmpty(RequestHelper.QueryFormWithReferer(Request, "tb_executorgroupid")) ? SelectMode.Executors : SelectMode.ExecutorsInGroup;
            this.ViewData["customRequestPart"] = String.Format("{0}{1}{2}", serviceId, deadline, executorGroupId);
            SelectUsers();
        }

        /// <summary>
        /// Observers, coordinators, possible coordinators and creators share this pattern: set the
        /// mode, forward only tb_serviceid, then run SelectUsers.
        /// </summary>
        public void SelectObservers()
        {
            var serviceId = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tb_serviceid")) ? $"&tb_serviceid={RequestHelper.QueryForm(Request, "tb_serviceid")}" : String.Empty;
            SelectMode = SelectMode.Observers;
            this.ViewData["customRequestPart"] = String.Format("{0}", serviceId);
            SelectUsers();
        }

        public void SelectCoordinators()
        {
            var serviceId = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tb_serviceid")) ? $"&tb_serviceid={RequestHelper.QueryForm(Request, "tb_serviceid")}" : String.Empty;
            SelectMode = SelectMode.Coordinators;
            this.ViewData["customRequestPart"] = String.Format("{0}", serviceId);
            SelectUsers();
        }

        public void SelectPossibleCoordinators()
        {
            var serviceId = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tb_serviceid")) ? $"&tb_serviceid={RequestHelper.QueryForm(Request, "tb_serviceid")}" : String.Empty;
            SelectMode = SelectMode.PossibleCoordinators;
            this.ViewData["customRequestPart"] = String.Format("{0}", serviceId);
            SelectUsers();
        }

        public void SelectCreators()
        {
            var serviceId = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tb_serviceid")) ? $"&tb_serviceid={RequestHelper.QueryForm(Request, "tb_serviceid")}" : String.Empty;
            SelectMode = SelectMode.Creators;
            this.ViewData["customRequestPart"] = String.Format("{0}", serviceId);
            SelectUsers();
        }

        /// <summary>
        /// Common tail of every Select action: registers popup assets, chooses templates and runs
        /// the table pipeline with the SelectMode already set.
        /// </summary>
        private void SelectUsers()
        {
            this.ViewData["popup"] = true;
            RegisterScript("table.js", "jquery.multipleselect.js", "taskuser/select.js", "jquery-ui.min.js", "columns.js", "jquery.autocomplete.js");
           
            RegisterStylesheet("user/select.css", "autocomplete/autocomplete.css");
            
            RegisterScript("kendo.web/kendo.web.min.js");
            RegisterScript("jquery.cookie.new.js");
            RegisterScript("resizablegrid/resizable-grid.js");
            RegisterStylesheet("kendo.web/kendo.common.min.css");
            RegisterStylesheet("kendo.web/kendo.default.min.css");
            RegisterStylesheet("resizablegridbase.css");
            // Using the action as ActionKey gives each selection mode its own configurator
            // defaults and stored state.
            ActionKey = Action;
            // Without nolayout the full popup page is rendered; with it only the resizable table
            // template is produced.
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/taskuser/select.haml";
            }
            else
            {
                TemplatePath = "~/views/taskuser/_resizetable.haml";
            }
            
            // tb_serviceid is kept across loading a saved filter, so LoadState keeps the current
            // service.
            FilterIndependentKeys = new List<string> {"tb_serviceid"};
            // Must come last: it runs the overrides above, which read SelectMode and the state set
            // here.
            ProcessTable();
        }

        /// <summary>
        /// Saves the current table state as a named filter, personal or shared, inserting or
        /// updating by id, and answers with JSON unless called from the popup.
        /// </summary>
        public override void SaveState(bool loadSavedState = true, bool saveFromPopup = false)
        {
            // Passing null makes InitState use its default exclude list.
            InitState(null);
            if (!SaveFilter)
            {
                RenderJson(new AJAXResult {IsOK = false});
                return;
            }
            try
            {
                int id = 0;
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "oldfilterid")))
                {
                    // An invalid oldfilterid leaves 0, which means a new filter.
                    int.TryParse(RequestHelper.QueryForm(Request, "oldfilterid"), out id);
                }

                if (Identity == null)
                    throw new Exception("Авторизуйтесь, чтобы иметь возможность сохранять фильтры.");
                
                XElement filterTitle = null;
                // For an existing filter its NameXml is read first so SetCurrentLanguageText can
                // reuse the existing title element.
                if (id > 0) // wee need get exist filter for copy our language mark';'
                {
                    using (AlraNixDataContext dc = new AlraNixDataContext())
                    {
                        dc.Database.GetDbConnection().Open();

                        DbCommand dbCommand = dc.Database.GetDbConnection().CreateCommand();
                        dbCommand.CommandText = "SELECT [NameXml] FROM Filter WHERE Id=@Id";
                        LINQHelper.AddWithValue(dbCommand.Parameters, "@Id", id);
                        using (DbDataReader dr = dbCommand.ExecuteReader())
                        {
                            if (dr.HasRows)
                            {
                                dr.Read();
                                filterTitle = dr.IsDBNull(0)? null: XElement.Parse(dr.GetString(0));
                            }
                        }
                    }
                }
                
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {

                    if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();

                    // Popup saves read sfpfiltername from the form; other saves read filtername.
                    string filterName = saveFromPopup ? (string)Request.Form["sfpfiltername"] : RequestHelper.QueryForm(Request, "filtername");
                    string filter = SerializeState();

                    if (String.IsNullOrEmpty(filterName))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Filter.NoName"));
                    }
                    if (String.IsNullOrEmpty(filter))
                    {
                        throw new ArgumentException("Невозможно сохранить пустой фильтр");
                    }

                    DbCommand command = dc.Database.GetDbConnection().CreateCommand();

                    LINQHelper.AddWithValue(command.Parameters, "@Page", this.Name);
                    // Any non-empty isdefault value makes the filter default.
                    LINQHelper.AddWithValue(command.Parameters, "@IsDefault", !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isdefault")));
                    var isCommonFilter = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "commonfilter"));
                    // Personal filters store the owner and no NameXml; shared ones store NULL
                    // owner and a localized title built from the name and any existing title.
                    if (!isCommonFilter)
                    {
                        LINQHelper.AddWithValue(command.Parameters, "@UserId", Identity.Id);
                        LINQHelper.AddWithValue(command.Parameters, "@NameXml", DBNull.Value);
                    }
                    else
                    {
                        LINQHelper.AddWithValue(command.Parameters, "@UserId", DBNull.Value);
                        XElement titleMark = LINQHelper.SetCurrentLanguageText(filterName, filterTitle);
                        LINQHelper.AddWithValue(command.Parameters, "@NameXml",
                            titleMark.ToString());
                    }
                    
                    LINQHelper.AddWithValue(command.Parameters, "@Name", filterName);
                    LINQHelper.AddWithValue(command.Parameters, "@Filter", filter);
                    LINQHelper.AddWithValue(command.Parameters, "@Action", "select");

                    if (!saveFromPopup)
                    {
                        // Without the popup, id 0 inserts; otherwise the update only hits a row
                        // for this page that is shared or owned by the current user.
                        if (id == 0)
                        {
                            command.CommandText = "INSERT INTO Filter (Name, UserId, Page, Filter, IsDefault,Action,NameXml) VALUES(@Name,@UserId,@Page,@Filter,@IsDefault,@Action, @NameXml) SELECT SCOPE_IDENTITY()";
                        }
                        else
                        {
                            command.CommandText = "UPDATE Filter SET UserId=@UserId,Name=@Name,Filter=@Filter,IsDefault=@IsDefault, Action = @Action, NameXml=@NameXml WHERE Id=@Id AND Page=@Page AND (UserId IS NULL OR UserId=@OwnerId) SELECT @Id";
                            LINQHelper.AddWithValue(command.Parameters, "@Id", id);
                            LINQHelper.AddWithValue(command.Parameters, "@OwnerId", Identity.Id);
                        }
                    }
                    else
                    {
                        DbCommand command2 = dc.Database.GetDbConnection().CreateCommand();

                        // From the popup, the filter is looked up by name, page, owner (a NULL
                        // owner matching NULL) and action, and updated if found, else inserted.
                        command2.CommandText = "SELECT TOP 1 Id FROM Filter WHERE Name LIKE @Name AND Page LIKE @Page AND (UserId = @UserId OR (UserId IS NULL AND @UserId IS NULL)) AND Action LIKE @Action";
                        LINQHelper.AddWithValue(command2.Parameters, "@Name", filterName);
                        LINQHelper.AddWithValue(command2.Parameters, "@Page", this.Name);
                        LINQHelper.AddWithValue(command2.Parameters, "@Action", "select");
                        if (!isCommonFilter)
                        {LINQHelper.AddWithValue(command2.Parameters, "@UserId", Identity.Id);}
                        else
                        {
                            LINQHelper.AddWithValue(command2.Parameters, "@UserId", DBNull.Value);
                        }
                        var v = command2.ExecuteScalar();
                        // No row gives 0, which leads to the insert branch.
                        id = v != null && v != DBNull.Value ? (int)v : 0;
                        if (!(id > 0))
                        {
                            command.CommandText = "INSERT INTO Filter (Name, UserId, Page, Filter, IsDefault,Action,NameXml) VALUES(@Name,@UserId,@Page,@Filter,@IsDefault,@Action, @NameXml) SELECT SCOPE_IDENTITY()";
                        }
                        else
                        {
                            command.CommandText = "UPDATE Filter SET UserId=@UserId,Name=@Name,Filter=@Filter,IsDefault=@IsDefault, Action = @Action, NameXml=@NameXml WHERE Id=@Id AND Page=@Page SELECT @Id";
                            LINQHelper.AddWithValue(command.Parameters, "@Id", id);
                        }    
                    }
                    

                    // Both commands end by selecting an id: the new identity for inserts, @Id for
                    // updates.
                    int newId = Convert.ToInt32(command.ExecuteScalar(), 
                        CultureInfo.InvariantCulture);
                    if (saveFromPopup)
                    {
                        
                        // Popup saves prefer the id found by name, falling back to the inserted
                        // id.
                        TableState.StateId = id>0? id:newId;
                    }
                    else
                    {
                        TableState.StateId = newId;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including validation and a missing identity, ends here with its
                // message in ViewData; only non-popup calls answer with JSON.
                this.ViewData["SaveStateException"] = ex.Message;
                if (!saveFromPopup)
                {
                    RenderJson(new AJAXResult { IsOK = false });
                }
                return;
            }
            if (!saveFromPopup)
            {
                RenderJson(new AJAXResult { IsOK = true, Result = this.TableState.StateId.ToString() });
            }
        }

        /// <summary>
        /// Loads a saved filter into State: stateid 0 takes the default filter, a positive id takes
        /// that one; personal rows sort ahead of shared ones.
        /// </summary>
        protected override void LoadState(int stateid)
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                    dc.Database.GetDbConnection().Open();

                DbCommand command = dc.Database.GetDbConnection().CreateCommand();
                LINQHelper.AddWithValue(command.Parameters, "@Page", this.Name);
                LINQHelper.AddWithValue(command.Parameters, "@UserId", (this.Identity != null ? this.Identity.Id : 0));
                LINQHelper.AddWithValue(command.Parameters, "@Id", stateid);
                LINQHelper.AddWithValue(command.Parameters, "@Action", "select");
                // A filter is visible when it is owned by the user or shared, or when the user has
                // a notification rule on that filter id.
                command.CommandText = "SELECT TOP 1 Filter.Id,Filter FROM Filter left join FilterNotificationRule on Filter.Id = FilterNotificationRule.FilterId  WHERE (Filter.Action=@Action) AND (@Id=0 OR @Id=Filter.Id) AND (ISNULL(Filter.UserId,@UserId)=@UserId or (@UserId=FilterNotificationRule.UserId and FilterNotificationRule.FilterId=@Id)) AND Page=@Page AND (@Id>0 OR IsDefault=1) ORDER BY Filter.UserId DESC";
                using (DbDataReader dr = command.ExecuteReader()) 
                {
                    if (dr.HasRows)
                    {
                        var key = Name + ViewData["ActionKey"];
                        State = Web.Infrastructure.State.StateInitializer.GetState(key, Identity.Id);
                        // The current state is copied before being replaced, so filter-independent
                        // keys can be restored from it; a null state gives an empty copy.
                        NameValueCollection savedState = (State != null) ? new NameValueCollection(State) : new NameValueCollection();
                        dr.Read();
                        State = DeserializeState(dr.GetString(1));
                        foreach (var it in FilterIndependentKeys)
                        {
                            // Example: current tb_serviceid 5 and saved filter with 3 keeps 5.
                            State[it] = savedState[it];
                        }
                        (State)["tb_stateid"] = dr.GetInt32(0).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        #region Forms

        public override void LoadFilter()
        {
            FilterTemplatePath = "~/views/taskuser/filter.haml";
            base.LoadFilter();
        }

        public override void EditFilter()
        {
            FilterTemplatePath = "~/views/taskuser/filter.haml";
            base.EditFilter();
        }

        public override void LoadColumns()
        {
            ColumnsTemplatePath = "~/views/taskuser/columns.haml";
            base.LoadColumns();
        }


        #endregion

        protected override void InitState(string[] excludeList = null)
        {
            // Without an explicit list, mode, service, deadline and executor group are passed as
            // the exclude list; a caller's list replaces these entirely.
            excludeList = excludeList ?? new[]{"tb_mode","tb_serviceid","tb_deadline","tb_executorgroupid"};
            base.InitState(excludeList);
        }
    }
}
