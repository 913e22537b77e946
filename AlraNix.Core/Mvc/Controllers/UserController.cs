/*
 * Builds the user table's filter conditions, seeds the select form's default state, and orders
 * users when executors are being chosen. CreateFilterConditions rebuilds Filter from the current
 * user's role and company and from the request State (tb_serviceid, tb_isnewserviceuser).
 * InitDefaultState copies those same keys, plus tb_mode, from the stored per-user state when the
 * action is "select". Order reads tb_mode, tb_deadline and tb_orderby, and reads
 * ExecutorsIsAvailableDictionary only after CalculateExecutorsIsAvailable has been called for the
 * same query.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Security.Principal;
using AlraNix.Common.Filter;
using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Filters.UserFilter;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Infrastructure.State;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;

#endregion

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public partial class UserController : TableController<AlraNixDataContext, User>
    {
        private string formAdGuid;
        private string bdLogin;
        protected ISettingsService SettingsService { get; set; }
        protected ITaskFileService TaskFileService { get; set; }
        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // First throws if the current identity has no user row, so every later lookup assumes
            // the caller exists.
            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;
            var permissions = dc.UserFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();
            int serviceId = 0;
            // serviceId stays 0 when tb_serviceid is missing or not a number, or when
            // tb_isnewserviceuser is "true"; for example "12" with an empty flag gives 12, but the
            // same "12" with "true" gives 0.
            if (State["tb_serviceid"] != null)
            {
                if (String.IsNullOrEmpty(State["tb_isnewserviceuser"]) || State["tb_isnewserviceuser"] != "true")
                {
                    int.TryParse(State["tb_serviceid"], out serviceId);
                }
            }

            Filter = new Filter<User>();
            Filter.Conditions.Add(new NumericFilterCondition<User>("Id", "Id"));
            Filter.Conditions.Add(new StringFilterCondition<User>("Name", ResourceHelper.GeneralResource("User.Name")));
            Filter.Conditions.Add(new StringFilterCondition<User>("Login", ResourceHelper.GeneralResource("User.Login")));
            // When serviceId refers to no existing service, the system role list is offered.
            var service = serviceId > 0 ? dc.Services.SingleOrDefault(s => s.Id == serviceId) : null;
            if (service != null)
            {
                // The role choices are the roles of the workflows that belong to the selected
                // service, not the system roles.
                Filter.Conditions.Add(
                    new ServiceRoleFilterCondition("RoleId", ResourceHelper.GeneralResource("User.ServiceRole"),
                    service.GetWorkflowRoles(service.GetListWorkflow(dc)).Select(w => w.Role).AsQueryable(), serviceId));
            }
            else
            {
                Filter.Conditions.Add(new SelectFilterCondition<User>("RoleId", ResourceHelper.GeneralResource("User.SystemRole"),
                    dc.Roles.OrderBy(r => r.SortOrder)));
            }

            // Without rendering, the service condition receives null instead of a query, so no
            // service list is built.
            IQueryable<Service> services = null;
            if (render)
            {
                services = dc.Services.OrderBy(s => s.OrderNumber);
            }

            Filter.Conditions.Add(new ServiceFilterConditionNew<User>("Service.Path",
                ResourceHelper.GeneralResource("User.DefaultService"), services, "service.ivp/Search"));
            var companies = dc.Companies.OrderBy(c => c.FullName);
            // Users lacking the "showusersall" role only see companies whose Path starts with
            // their own company's Path, which is their company and everything below it.
            if (!Principal.IsInRole("showusersall"))
            {
                var path = dc.Users.Single(u => u.Id == Identity.Id).Company.Path;
                companies =
                    companies.Where(c => c.Path.StartsWith(path)).OrderBy(c => c.FullName);
            }

            Filter.Conditions.Add(new CompanyFilterCondition<User>("Company.Path",
                ResourceHelper.GeneralResource("User.Department"), companies, "Path", "FullName"));

            // The manager condition is added on every action except "select".
            if (ActionKey != "select")
            {
                Filter.Conditions.Add(new UserManagerFilterCondition("ManagerId",
                    ResourceHelper.GeneralResource("Company.Director"),
                    dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=all", "Id", "Name", ""));
            }

            Filter.Conditions.Add(new UserPhoneFilterCondition("MainPhone",
                ResourceHelper.GeneralResource("User.MainPhone"), true));
            Filter.Conditions.Add(new UserPhoneFilterCondition("MobilePhone",
                ResourceHelper.GeneralResource("User.MobilePhone"), false));
            Filter.Conditions.Add(new UserPhoneFilterCondition("Phone", ResourceHelper.GeneralResource("User.Phone")));
            Filter.Conditions.Add(new StringFilterCondition<User>("Position",
                ResourceHelper.GeneralResource("User.Position")));
            Filter.Conditions.Add(new BoolFilterCondition<User>("IsArchive",
                ResourceHelper.GeneralResource("User.IsArchive")));
            Filter.Conditions.Add(new UserBlockedBoolFilterCondition(ResourceHelper.GeneralResource("User.IsBlocked"), ""));

            Filter.Conditions.Add(
                new UserExecutorRoleFilterCondition(ResourceHelper.GeneralResource("User.ExecutorRole")));

            Filter.Conditions.Add(new GuidFilterCondition<User>("ADGuid", ResourceHelper.GeneralResource("User.ADGuid"), true));

            // Дополнительные поля пользователя
            var userFieldComboBoxes = dc.UserFieldComboBoxes.ToList();
            // All user fields are loaded, and those with Id 6 or below are skipped in memory.
            var userFields = dc.UserFields.ToList().Where(tf => tf.Id > 6);
            foreach (var f in userFields)
            {
                // Each extra field is keyed "Data_" plus its Id, so field 9 becomes "Data_9"; a
                // FieldType with no case here adds no condition.
                switch (f.FieldType)
                {
                    case FieldType.Bool:
                        Filter.Conditions.Add(new XmlBoolFilterUserCondition(dc,
                            "Data_" + f.Id.ToString(), f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    case FieldType.Numeric:
                        Filter.Conditions.Add(new XmlNumericFilterUserCondition(dc,
                            "Data_" + f.Id.ToString(), f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    case FieldType.Date:
                        Filter.Conditions.Add(new XmlDateFilterUserCondition(dc,
                            "Data_" + f.Id.ToString(), f.Name, Identity.GetTimeZoneInfo(), "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    case FieldType.Select:
                        if (dc.UserFields.FirstOrDefault(ttf => ttf.Id == f.Id) != null)
                        {
                            // Options map each combo box entry's Id to its Value, taken from the
                            // preloaded list entries whose UserFieldId matches this field.
                            Filter.Conditions.Add(new UserComboBoxFolterCondition(dc,
                                "Data_" + f.Id.ToString(), f.Name, userFieldComboBoxes.Where(fcb => fcb.UserFieldId == f.Id).ToDictionary(k => k.Id, v => v.Value), "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        }
                        break;
                    case FieldType.String:
                        Filter.Conditions.Add(new XmlStringFilterUserCondition(dc,
                            "Data_" + f.Id.ToString(), f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    // CustomHtml fields are filtered with the same string condition as plain
                    // String fields.
                    case FieldType.CustomHtml:
                        Filter.Conditions.Add(new XmlStringFilterUserCondition(dc,
                            "Data_" + f.Id.ToString(), f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                }
            }
        }

        protected override void InitDefaultState()
        {
            base.InitDefaultState();
            // Stored state is looked up by controller name plus action key and by the current
            // user, so each user keeps a separate select-form state.
            var state = StateInitializer.GetState(Name + ActionKey, Identity.Id);
            if (ActionKey == "select" && state != null) //форма выбора пользователей с одним состоянием фильтра
            {
                DefaultState["tb_mode"] = state["tb_mode"]; //активное поле формы
                DefaultState["tb_isnewserviceuser"] = state["tb_isnewserviceuser"]; //документ новой заявки?    
                DefaultState["tb_serviceid"] = state["tb_serviceid"]; //Выбранный сервис
            }
        }

        protected override IQueryable<User> Order(AlraNixDataContext dc, IQueryable<User> query)
        {
            // The mode is upper-cased and a missing mode becomes "NONE", so the check is
            // case-insensitive; "executors" and "Executors" both match.
            var mode = State["tb_mode"]?.ToUpperInvariant() ?? "NONE";
            if (ActionKey == "select" && mode.Contains("EXECUTORS"))
            {
                // Without a usable tb_deadline, availability is judged at the current time; a
                // value that fails to parse leaves date at MinValue, so Now is kept.
                var deadline = DateTime.Now;
                if (! string.IsNullOrEmpty(State["tb_deadline"]))
                {
                    DateTime.TryParse(State["tb_deadline"], out var date);
                    if (date != DateTime.MinValue)
                        deadline = date;
                }


                // When no schedules exist at all, availability is not computed and only tb_orderby
                // applies.
                var isUsersSchedulesExists = dc.UserSchedules.Any();

                if (isUsersSchedulesExists)
                    CalculateExecutorsIsAvailable(dc, query, deadline);


                // tb_orderby is applied as a Dynamic LINQ ordering string; if it is empty, the
                // query keeps its incoming order.
                var result = string.IsNullOrEmpty(State["tb_orderby"]) ? query : query.OrderBy(State["tb_orderby"]);
                // The query is materialized and re-sorted by availability rank: available users
                // get 1, unknown (null) users 2 and unavailable users 3. LINQ to Objects OrderBy
                // is stable, so users within one rank keep the tb_orderby order; for example,
                // available A, unknown B and unavailable C come out as A, B, C. Each returned user
                // must have an entry in the dictionary, because the indexer throws on a missing
                // key.
                return !isUsersSchedulesExists? result : result.ToList().OrderBy(x =>
                {
                    if (ExecutorsIsAvailableDictionary[x.Id] == null)
                    {
                        return 2;
                    }

                    return ExecutorsIsAvailableDictionary[x.Id].Value ? 1 : 3;

                }).AsQueryable();


            }

            // Any other action, or a mode without EXECUTORS, falls back to the base ordering.
            return base.Order(dc, query);
        }
    }
}
