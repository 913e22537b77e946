/*
 * Manages weighted rules that pick a service level according to which services, task types, asset
 * types, categories, users and companies a request matches, through the list, edit and check
 * screens of a generic table controller. A settings row keyed "ServiceLevelDefinitionRule" holds
 * the dimensions in use as one string. It is kept in a static field that the hooks read, and most
 * hooks reload it only when it or its Value is null. The list path searches, orders and builds
 * filters from that setting. The edit path fills view data with choices and current selections,
 * then on submit turns posted id lists into relation rows.
 */
namespace AlraNix.Mvc.Controllers
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using Common.Filter;
    using Domain.Filters;
    using Domain.Models;
    using AlraNix.Common;
    using AlraNix.Common.Helpers;
    using AlraNix.Security;
    using AlraNix.Web.Infrastructure.Controller;
    using Microsoft.AspNetCore.Http;
    using Microsoft.EntityFrameworkCore;
    using Settings = AlraNix.Domain.Models.Settings;

    [AllowedRole("editservicelevels")]
    public class ServiceLevelRuleController : TableController<AlraNixDataContext, ServiceLevelRule>
    {
        /// <summary>
        /// Static, so one value is shared by all controller instances and requests. CustomInit and
        /// EntityLoaded overwrite it on every call, while the other hooks use whatever the latest
        /// load left.
        /// </summary>
        private static Settings _currentSetting = new Settings();

        protected override IQueryable<ServiceLevelRule> Search(IQueryable<ServiceLevelRule> query, DbContext dc)
        {
            if (!string.IsNullOrEmpty(State["tb_search"]))
            {
                // The term is lowercased and trimmed, then matched as a substring of the linked
                // service level's name. For example, " Gold " becomes "gold" and matches "Gold
                // Plus". Rules without a service level are dropped whenever a term is given.
                var search = State["tb_search"].ToLower().Trim();
                query = query.Where(slr => slr.ServiceLevelId != null && slr.ServiceLevel.Name.ToLower().Contains(search));
            }

            return query;
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // SingleOrDefault yields null when no row has this key, which the later null checks
            // handle, and throws if several rows share it.
            _currentSetting = dc.Settings.SingleOrDefault(m => m.Key == "ServiceLevelDefinitionRule");
            RegisterStylesheet("servicelevelrule/servicelevelrule.css");
            base.CustomInit(dc);
        }

        protected override IQueryable<ServiceLevelRule> Order(AlraNixDataContext dc, IQueryable<ServiceLevelRule> query)
        {
            // An explicit column sort chosen in the table state takes precedence over the default
            // weight-based order.
            if (!string.IsNullOrEmpty(State["tb_orderby"]))
            {
                return base.Order(dc, query);
            }

            return GetSortQuery(query);
        }

        protected override void RowAdded(AlraNixDataContext dc, object rawEntity, ref DataRow dr)
        {
            var entity = (ServiceLevelRule)rawEntity;
            // The first call links the service level name column. The second links the columns
            // named by the comma-separated setting, passing true as the flag. When the setting is
            // absent, it receives a one-element array holding null. Both calls pass a flag that is
            // true when view data has an "excel" key.
            entity.SetRelationsLink(dc, dr, new[] { "ServiceLevelName" }, false, ViewData.ContainsKey("excel"));
            entity.SetRelationsLink(dc, dr, (_currentSetting != null) && (_currentSetting.Value != null) ? _currentSetting.Value.Split(',') : new string[1], true, ViewData.ContainsKey("excel"));
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            if ((_currentSetting == null) || (_currentSetting.Value == null))
            {
                _currentSetting = dc.Settings.SingleOrDefault(m => m.Key == "ServiceLevelDefinitionRule");
            }

            // Weight and service level conditions are added on every call. The dimension
            // conditions are added only when the setting names them.
            Filter = new Filter<ServiceLevelRule>();
            Filter.Conditions.Add(new NumericFilterCondition<ServiceLevelRule>("Weight", ResourceHelper.GeneralResource("ServiceLevelRule.Weight")));
            var identity = Principal.Identity as IAlraNixIdentity;

            // For each non-deleted service-user row whose service is not archived, the service
            // path is split on '|' and every part is converted to an int, giving distinct ids that
            // include each ancestor on the path. For example, path "3|7|12" contributes 3, 7 and
            // 12. This query runs before the setting check below, so it executes even when the
            // method returns early.
            var serviceIds = dc.ServiceUserSimplyViews
                .Where(su => su.IsDeleted == false && su.ServiceIsArchive == false)
                           .SelectMany(su => dc.SDF_SplitString(su.Service.Path, '|').Select(p => Convert.ToInt32(p.part))).Distinct().ToList();

            if (_currentSetting == null || _currentSetting.Value == null)
            {
                return;
            }

            // These are substring tests on the raw setting string, not on its split entries, so
            // each block is enabled if its word appears anywhere in the value.
            if (_currentSetting.Value.Contains("Service"))
            {
                Filter.Conditions.Add(new ServiceLevelRuleServiceFilterCondition("ServiceLevelRuleServices", ResourceHelper.GeneralResource("ServiceLevelRule.Service"), dc.Services.Where(s => serviceIds.Contains(s.Id)).OrderBy(s => s.OrderNumber)));
            }

            if (_currentSetting.Value.Contains("TaskType"))
            {
                // Task types are projected to id and name, materialized, sorted by name in memory
                // and wrapped back as IQueryable. The filter therefore gets an in-memory sequence,
                // not a database query.
                Filter.Conditions.Add(new ServiceLevelRuleTaskTypeFilterCondition("ServiceLevelRuleTaskTypes", ResourceHelper.GeneralResource("ServiceLevelRule.TaskType"), dc.TaskTypes.Where(c => c.IsArchive == false).Select(c => new
                {
                    c.Id,
                    c.Name,
                }).ToList().OrderBy(x => x.Name).AsQueryable()));
            }

            if (_currentSetting.Value.Contains("AssetType"))
            {
                Filter.Conditions.Add(new ServiceLevelRuleAssetTypeFilterCondition("ServiceLevelRuleAssetTypes", ResourceHelper.GeneralResource("ServiceLevelRule.AssetType"), dc.AssetTypes.Where(c => c.IsArchive == false).Select(c => new
                {
                    c.Id,
                    c.Name,
                }).ToList().OrderBy(x => x.Name).AsQueryable()));
            }

            if (_currentSetting.Value.Contains("Category"))
            {
                Filter.Conditions.Add(new ServiceLevelRuleCategoryFilterCondition("ServiceLevelRuleCategories", ResourceHelper.GeneralResource("ServiceLevelRule.Category"), dc.Categories.ToList().OrderBy(x => x.FullName).AsQueryable()));
            }

            if (_currentSetting.Value.Contains("User"))
            {
                // Passes the current identity's Id, or 0 when the principal's identity is not that
                // type, along with two lookup paths for picking users.
                Filter.Conditions.Add(new UserRelationFilterCondition<ServiceLevelRule, User>("ServiceLevelRuleUsers", "UserId", "ServiceLevelRuleId", ResourceHelper.GeneralResource("ServiceLevelRule.User"), dc.Users.OrderBy(u => u.Name), identity != null ? identity.Id : 0, @"service.ivp/findexecutors/0", @"user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=0", false));
            }

            if (_currentSetting.Value.Contains("Company"))
            {
                Filter.Conditions.Add(new ServiceLevelRuleCompanyFilterCondition("ServiceLevelRuleCompanies", ResourceHelper.GeneralResource("ServiceLevelRule.Company"), dc.Companies
                    .Where(c => c.IsArchive == false)
                    .ToList()
                    .OrderBy(x => x.FullName)
                    .AsQueryable()));
            }

            // The service level condition is added last, so it follows any dimension conditions.
            Filter.Conditions.Add(new SelectFilterCondition<ServiceLevelRule>("ServiceLevelId", ResourceHelper.GeneralResource("ServiceLevelRule.ServiceLevel"), dc.ServiceLevels.OrderBy(wf => wf.Name)));
        }

        protected override void EntityLoaded(AlraNixDataContext dc, ServiceLevelRule entity)
        {
            // Unlike the other hooks, this one reloads the setting every time and also publishes
            // it to the view. Service levels are listed by SortOrder, not by name.
            RegisterScript("jquery.autocomplete.js", "jquery.multipleselect.js");
            RegisterStylesheet("servicelevelrule/servicelevelrule.css", "autocomplete/autocomplete.css");
            _currentSetting = dc.Settings.SingleOrDefault(m => m.Key == "ServiceLevelDefinitionRule");
            ViewData["CurrentSetting"] = _currentSetting;
            ViewData["ServiceLevels"] = dc.ServiceLevels.OrderBy(m => m.SortOrder).ToList();
            SetEntityRelations(dc, entity);

            // A new entity (Id 0) starts at weight 100. Weight is the first sort key in
            // GetSortQuery.
            if (entity.Id == 0)
            {
                entity.Weight = 100;
            }
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, ServiceLevelRule entity)
        {
            // All six posted lists are read before the setting check. Categories use the path
            // parser, and the others use the plain id-list parser.
            var servicesIds = RequestHelper.QueryForm(Request, "ListServicePath").GetIdsFromString();
            var taskTypeIds = RequestHelper.QueryForm(Request, "ListTaskType").GetIdsFromString();
            var assetTypeIds = RequestHelper.QueryForm(Request, "ListAssetType").GetIdsFromString();
            var categoriesIds = RequestHelper.QueryForm(Request, "ListCategory").GetIdsFromListPath();
            var usersIds = RequestHelper.QueryForm(Request, "ListUser").GetIdsFromString();
            var companiesIds = RequestHelper.QueryForm(Request, "ListCompany").GetIdsFromString();

            if ((_currentSetting == null) || (_currentSetting.Value == null))
            {
                _currentSetting = dc.Settings.SingleOrDefault(m => m.Key == "ServiceLevelDefinitionRule");
            }

            // With no setting, submit returns before base.BeforeSubmit runs, so no relations are
            // changed and the base hook is skipped.
            if (_currentSetting == null || _currentSetting.Value == null)
            {
                return;
            }

            // A posted service level of 0 means none was chosen, and it is stored as null.
            if (entity.ServiceLevelId == 0)
            {
                entity.ServiceLevelId = null;
            }

            ServiceLevelRule.GetListRules(dc.ServiceLevelRules.Where(m => m.Id != entity.Id).ToList(), false, _currentSetting);

            // New rules get fresh relation rows. Existing rules have their relations changed
            // through the context, so the current links are reconciled with the posted ids.
            if (entity.Id == 0)
            {
                entity.AddNewRelation(servicesIds, taskTypeIds, assetTypeIds, categoriesIds, usersIds, companiesIds);
            }
            else
            {
                entity.ChangeRelation(dc, servicesIds, taskTypeIds, assetTypeIds, categoriesIds, usersIds, companiesIds);
            }

            base.BeforeSubmit(dc, entity);
        }

        private static IQueryable<ServiceLevelRule> GetSortQuery(IQueryable<ServiceLevelRule> query)
        {
            // Sorts by weight first, then by the number of linked services, users and companies,
            // each in descending order. For example, two rules of weight 100 with 2 and 1 services
            // appear in that order. Task type, asset type and category counts do not affect the
            // order.
            return query.OrderByDescending(m => m.Weight).ThenByDescending(m => m.ServiceLevelRuleServices.Count()).ThenByDescending(m => m.ServiceLevelRuleUsers.Count()).ThenByDescending(m => m.ServiceLevelRuleCompanies.Count()).AsQueryable();
        }

        public void GetCheckRule()
        {
            // Renders the check form without layout. SetEntityRelations receives null, so only
            // choice lists are filled and no current selections.
            RegisterScript("jquery.autocomplete.js", "jquery.multipleselect.js");
            RegisterStylesheet("autocomplete/autocomplete.css");

            using (var dc = new AlraNixDataContext())
            {
                // The lists placed in view data are materialized with ToList, so the view can
                // still use them after the context is disposed.
                SetEntityRelations(dc, null);
            }

            TemplatePath = "~/views/servicelevelrule/_checkrule.haml";
            LayoutPath = "none";
            RenderView();
        }

        public void CheckRule()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Each dimension defaults to 0 when its form field is empty. Only the first parsed
                // id is used. ServicePath and categoryId go through the path parser, and userId is
                // converted directly with Convert.ToInt32, which throws on non-numeric text.
                int serviceId = 0;
                int taskTypeId = 0;
                int assetTypeId = 0;
                int categoryId = 0;
                int userId = 0;
                int companyId = 0;
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "ServicePath")))
                {
                    serviceId = RequestHelper.QueryForm(Request, "ServicePath").GetIdsFromListPath()[0];
                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "taskTypeId")))
                {
                    taskTypeId = RequestHelper.QueryForm(Request, "taskTypeId").GetIdsFromString()[0];
                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "assetTypeId")))
                {
                    assetTypeId = RequestHelper.QueryForm(Request, "assetTypeId").GetIdsFromString()[0];
                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "categoryId")))
                {
                    categoryId = RequestHelper.QueryForm(Request, "categoryId").GetIdsFromListPath()[0];
                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userId")))
                {
                    userId = Convert.ToInt32(RequestHelper.QueryForm(Request, "userId"));
                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "CompanyId")))
                {
                    companyId = RequestHelper.QueryForm(Request, "CompanyId").GetIdsFromString()[0];
                }

                // For each rule that CheckRule returns, the rule is fetched again by id with its
                // ServiceLevel included. This costs one query per match and keeps CheckRule's
                // order. Each result is wrapped in a full view model for the partial template.
                var ids = ServiceLevelRule.CheckRule(dc, serviceId, taskTypeId, assetTypeId, categoryId, userId, companyId).Select(x => x.Id).Select(id => dc.ServiceLevelRules.Include(s => s.ServiceLevel).Where(x => x.Id == id).First()).Select(wr => new ServiceLevelRuleFullView(wr)).ToList();
                ViewData["Entities"] = ids;
            }

            TemplatePath = "~/views/servicelevelrule/_listservicelevel.haml";
            LayoutPath = "none";
            RenderView();
        }

        private void SetEntityRelations(AlraNixDataContext dc, ServiceLevelRule entity)
        {
            // Fills "List…" view keys with choice lists for each enabled dimension. When an entity
            // is given, it also fills keys with that entity's current selections as distinct
            // arrays.
            if ((_currentSetting == null) || (_currentSetting.Value == null))
            {
                _currentSetting = dc.Settings.SingleOrDefault(m => m.Key == "ServiceLevelDefinitionRule");
            }

            if (_currentSetting == null || _currentSetting.Value == null)
            {
                return;
            }

            if (_currentSetting.Value.Contains("Service"))
            {
                ViewData["ListService"] = dc.Services.Where(s => !s.IsArchive).OrderBy(s => s.OrderNumber).ToList();
                if (entity != null)
                {
                    // Only relations whose Service navigation is non-null contribute, giving
                    // nullable ids.
                    ViewData["ListServicePath"] = entity.ServiceLevelRuleServices.ToList().Where(slr => slr.Service != null).Select(m => m.Service?.Id).Distinct().ToArray();
                }
            }

            if (_currentSetting.Value.Contains("TaskType"))
            {
                ViewData["ListTaskType"] = dc.TaskTypes.Where(m => m.IsArchive == false).OrderBy(t => t.SortOrder).ToList();

                if (entity != null)
                {
                    ViewData["ListTaskTypeId"] = entity.ServiceLevelRuleTaskTypes.Select(m => m.TaskTypeId.ToString(CultureInfo.InvariantCulture)).Distinct().ToArray();
                }
            }

            if (_currentSetting.Value.Contains("AssetType"))
            {
                ViewData["ListAssetType"] = dc.AssetTypes.Where(m => m.IsArchive == false).OrderBy(t => t.SortOrder).ToList();

                if (entity != null)
                {
                    ViewData["ListAssetTypeId"] = entity.ServiceLevelRuleAssetTypes.Select(m => m.AssetTypeId.ToString(CultureInfo.InvariantCulture)).Distinct().ToArray();
                }
            }

            if (_currentSetting.Value.Contains("Category"))
            {
                ViewData["ListCategory"] = dc.Categories.ToList().OrderBy(m => m.FullName).ToList();
                if (entity != null)
                {
                    // Uses the loaded category's Path and falls back to a lookup by CategoryId
                    // when the navigation is null.
                    ViewData["ListCategoryPath"] = entity.ServiceLevelRuleCategories.ToList().Select(m =>
                        {
                            if (m.Category == null)
                            {
                                return dc.Categories.SingleOrDefault(i => i.Id == m.CategoryId).Path;
                            }

                            return m.Category.Path;
                        }).Distinct().ToArray();
                }
            }

            if (_currentSetting.Value.Contains("User"))
            {
                // Non-archived users are loaded and then sorted by name in memory.
                ViewData["ListUser"] = dc.Users.Where(u => !u.IsArchive).ToList().OrderBy(m => m.Name).ToList();
                if (entity != null)
                {
                    ViewData["ListUserId"] = entity.ServiceLevelRuleUsers.Select(m => m.UserId.ToString(CultureInfo.InvariantCulture)).Distinct().ToArray();
                }
            }

            if (_currentSetting.Value.Contains("Company"))
            {
                ViewData["ListCompany"] = dc.Companies.Where(c => c.IsArchive == false).ToList().OrderBy(m => m.FullName).ToList();
                if (entity != null)
                {
                    ViewData["ListCompanyId"] = entity.ServiceLevelRuleCompanies.Select(m => m.CompanyId.ToString(CultureInfo.InvariantCulture)).Distinct().ToArray();
                }
            }
        }

        public void FindUsers()
        {
            // An empty or missing query writes nothing to the response.
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
            {
                return;
            }

            // Spaces become SQL wildcards and the term is wrapped in them. For example, "ann smi"
            // becomes "%ann%smi%", which ILike matches case-insensitively against names containing
            // "ann" followed later by "smi".
            var search = $"%{RequestHelper.QueryForm(Request, "q").Replace(' ', '%')}%";

            using var dc = new AlraNixDataContext();
            // Each match is formatted as "Name|Id".
            var users = dc.Users.Where(u => !u.IsArchive && EF.Functions.ILike(u.Name, search)).OrderBy(u => u.Name).Select(u => string.Format(@"{0}|{1}", u.Name, u.Id)).ToArray();

            Response.Clear();

            foreach (var user in users)
            {
                // Writes one "Name|Id" line per user and blocks on each write before the next.
                Response.WriteAsync(user + Environment.NewLine).Wait();
            }
        }
    }
}
