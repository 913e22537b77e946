/*
 * Backs an admin table of call-routing rules (AsteriskRoute) that only the "editsettings" role may
 * reach, by overriding hooks of the generic TableController. CreateFilterConditions and Search
 * narrow the listed rows by rule name, company, client user and executors. EntityLoaded puts
 * related groups, users, company and client into ViewData for the view. BeforeSubmit checks the
 * submitted executors, executor groups, client company and client user before a save, throwing an
 * Exception with a localized message at the first broken rule, and then fills the cached executor
 * summary. ValidatePhones is the phone check that both executor and client validation use.
 */
using AlraNix.Common.Filter;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editsettings")]
    public class AsteriskRouteController : TableController<AlraNixDataContext, AsteriskRoute>
    {
        public AsteriskRouteController()
        {
            // The configurator path is set in the constructor, so it is already in place when any
            // action of this controller runs.
            ConfiguratorPath = "~/xml/asteriskroute.xml";
        }

        /// <summary>
        /// Добавление фильтров
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="render"></param>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // A new Filter is built on each call, so conditions never pile up across repeated
            // calls.
            Filter = new Filter<AsteriskRoute>();
            Filter.Conditions.Add(new StringFilterCondition<AsteriskRoute>("Name", ResourceHelper.GeneralResource("Asterisk.RuleName")));

            // The companies are ordered by FullName before being handed to the condition, and the
            // query stays deferred here.
            var companies = dc.Companies.OrderBy(c => c.FullName);
            Filter.Conditions.Add(new CompanyFilterCondition<AsteriskRoute>("Company.Path", ResourceHelper.GeneralResource("User.Department"), companies, "Path", "FullName"));
        }

        /// <summary>
        /// Поиск
        /// </summary>
        /// <param name="query"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        protected override IQueryable<AsteriskRoute> Search(IQueryable<AsteriskRoute> query, DbContext context)
        {
            // A missing or empty search term returns the query unchanged, so no filtering is
            // applied.
            if (string.IsNullOrEmpty(State["tb_search"]))
                return query;

            // The term is lowercased once and compared with lowercased fields, which makes name
            // matches case-insensitive; phone fields are compared without lowercasing.
            string searchString = State["tb_search"].ToLower();
            AlraNixDataContext dc = context as AlraNixDataContext;

            // These are the rows matched directly: rule name, company name, full name or phone,
            // client user name, or any phone of the client user.
            var rquery = query.Where(route =>
                route.Name.ToLower().Contains(searchString) ||
                route.Company.Name.ToLower().Contains(searchString) ||
                route.Company.FullName.ToLower().Contains(searchString) ||
                route.Company.Phone.ToLower().Contains(searchString) ||
                route.User.Name.ToLower().Contains(searchString) ||
                route.User.UserPhones.Any(p => p.Phone.Contains(searchString))
            );


            // Executor matching runs in memory. AsEnumerable loads every route in the query, and
            // for each route two database counts are run: users in ExecIds, inner-joined with
            // their phones, whose name or phone contains the term, and groups in ExecGroupsIds
            // whose name contains it. Because of the inner join, a user with no phones never
            // matches by name.
            var executors = query
                .AsEnumerable()
                .Where(route => dc.Users
                                    .Join(dc.UserPhones, 
                                            user => user.Id, 
                                            phone => phone.UserId, 
                                            (user, phone) => new { user, phone }
                                    )
                                    .Where(
                                        entry => route.ExecIds.Contains(entry.user.Id) && 
                                        (entry.user.Name.ToLower().Contains(searchString) 
                                            || entry.phone.Phone.Contains(searchString))
                                    )
                                    .Select(entry => entry.user.Id)
                                    .Count() > 0 || 
                                dc.ExecutorGroups
                                    .Where(egroup => route.ExecGroupsIds.Contains(egroup.Id) && egroup.Name.ToLower().Contains(searchString))
                                    .Select(egroup => egroup.Id)
                                    .Count() > 0
                ).Select(route => route.Id);

            // Union merges both sets of matches, and a route found both ways appears only once.
            return rquery.Union(query.Where(r => executors.Contains(r.Id)));
        }

        [AllowedRole("editsettings")]
        public override void List()
        {
            // The showfilter flag and the registered scripts and stylesheets are set before
            // base.List builds the page.
            ViewData["showfilter"] = true;
            RegisterScript("asteriskroute/list.js", "jquery.alerts.js", "hiddenfilter.js");
            RegisterStylesheet("asteriskroute/list.css", "hiddenfilter.css");

            // When the request carries a non-empty "nolayout" value, the resizable table template
            // is used instead of the default one.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                TemplatePath = "~/views/_table/resizetable.haml";
            }

            base.List();
        }

        [AllowedRole("editsettings")]
        public override void View(string entityid)
        {
            base.View(entityid);
        }

        /// <summary>
        /// Получение сущности
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="entity"></param>
        protected override void EntityLoaded(AlraNixDataContext dc, AsteriskRoute entity)
        {
            if (entity != null)
            {
                // With a null list, ?.Count() yields null and the comparison is false, so both
                // null and empty id lists skip the lookup.
                if (entity.ExecGroupsIds?.Count() > 0)
                {
                    ViewData["ExecutorGroups"] = dc.ExecutorGroups
                        .Where(g => entity.ExecGroupsIds.Contains(g.Id))
                        .ToList();
                }

                if (entity.ExecIds?.Count() > 0)
                {
                    ViewData["Executors"] = dc.Users
                        .Where(u => entity.ExecIds.Contains(u.Id))
                        .ToList();
                }

                // A Company that is not loaded while ClientCompanyId is set is fetched on its own
                // and passed through ViewData; the client user below is handled the same way.
                if (entity.Company == null)
                {
                    if (entity.ClientCompanyId.HasValue)
                    {
                        ViewData["Company"] = dc.Companies.FirstOrDefault(c => c.Id == entity.ClientCompanyId);
                    }
                }

                if (entity.User == null)
                {
                    if (entity.ClientUserId.HasValue)
                    {
                        ViewData["User"] = dc.Users.FirstOrDefault(u => u.Id == entity.ClientUserId);
                    }
                }
            }

            // The base hook runs even when the entity is null.
            base.EntityLoaded(dc, entity);
        }

        [AllowedRole("editsettings")]
        public override void Save()
        {
            base.Save();
        }

        /// <summary>
        /// Действия перед отправкой на сохранение
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="entity"></param>
        protected override void BeforeSubmit(AlraNixDataContext dc, AsteriskRoute entity)
        {
            // Ids come as comma-separated text with empty entries dropped, so "3,,7" gives 3 and
            // 7. int.Parse throws on any non-numeric piece, and the sequence stays lazy, so it is
            // parsed again on each enumeration.
            var executors = entity.ExecutorsUserIds?.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s));

            var executorsgroups = entity.ExecutorsGroupIds?.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s));

            var executorscount = executors == null ? 0 : executors.Count();
            var executorsgroupscount = executorsgroups == null ? 0 : executorsgroups.Count();

            // A rule needs at least one executor user or executor group.
            if (executorscount == 0 && executorsgroupscount == 0)
            {
                throw new Exception(ResourceHelper.GeneralResource("ExecutorGroup.ExecutorRequired"));
            }

            List<string> names = new List<string>();

            if (executorscount > 0)
            {
                var executorusers = dc.Users.Where(u => executors.Contains(u.Id));
                // The count is checked against the parsed ids, duplicates included. So "5,5"
                // counts 2 but finds one user, and the save fails with ExecutorsNotFound.
                if (executorusers == null || executorusers.Count() != executorscount)
                {
                    throw new Exception(ResourceHelper.GeneralResource("Asterisk.ExecutorsNotFound"));
                }

                // Union keeps each name once across users and groups, which feeds the cached
                // summary built at the end.
                names = names.Union(executorusers.Select(u => u.Name)).ToList();

                var userswithoutphones = executorusers.Where(u => u.UserPhones.Count() == 0).Select(u => u.Name);
                if (userswithoutphones.Count() > 0)
                {
                    throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.InvalidOperatorPhoneNumber"), string.Join(",", userswithoutphones)));
                }

                // Every chosen user must have a role of type Executor; the names of all who do not
                // are listed in the error.
                var clientexecutors = executorusers
                    .Where(u => u.Role.TypeId != (int)Domain.Enums.RoleType.Executor)
                    .Select(u => u.Name);

                if (clientexecutors.Count() > 0)
                {
                    throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.ExecutorIsClient"), string.Join(",", clientexecutors)));
                }

                // Phones are pulled into memory and grouped by user name, and each group must pass
                // ValidatePhones. Two users with the same name are checked as one group.
                foreach (var grp in executorusers.SelectMany(u => u.UserPhones).Select(p => new { user = p.User.Name, phone = p.Phone }).ToList().GroupBy(a => a.user))
                {
                    if (!ValidatePhones(grp.Select(a => a.phone)))
                    {
                        throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.InvalidOperatorPhoneNumber"), grp.Key));
                    }
                }
            }

            if (executorsgroupscount > 0)
            {
                var executorgroups = dc.ExecutorGroups.Where(ug => executorsgroups.Contains(ug.Id));
                // As with users, duplicate group ids make the counts differ and the save is
                // rejected.
                if (executorgroups == null || executorgroups.Count() != executorsgroupscount)
                {
                    throw new Exception(ResourceHelper.GeneralResource("Asterisk.ExecutorsGroupsNotFound"));
                }

                names = names.Union(executorgroups.Select(g => g.Name)).ToList();

                // Members of the selected groups are checked the same way as directly chosen
                // users: each needs a phone and an Executor role.
                var userswithoutphones = executorgroups.Select(g => g.ExecutorGroupExecutors)
                    .SelectMany(u => u).Where(e => e.User.UserPhones.Count() == 0)
                    .Select(e => e.User.Name);

                if (userswithoutphones.Count() > 0)
                {
                    throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.InvalidOperatorPhoneNumber"), string.Join(",", userswithoutphones)));
                }

                var clientexecutors = executorgroups.Select(g => g.ExecutorGroupExecutors)
                .SelectMany(u => u).Where(e => e.User.Role.TypeId != (int)Domain.Enums.RoleType.Executor)
                .Select(e => e.User.Name);

                if (clientexecutors.Count() > 0)
                {
                    throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.ExecutorIsClient"), string.Join(",", clientexecutors)));
                }

                // Members are flattened across groups, so someone in two groups appears twice;
                // their phones then repeat within one name group, which does not change the
                // result.
                var groupusers = executorgroups.Select(eg => eg.ExecutorGroupExecutors.Select(egex => egex.User)).SelectMany(ieu => ieu);
                foreach (var grp in groupusers.Select(u => u.UserPhones.Select(p => new { user = p.User.Name, phone = p.Phone })).SelectMany(pp => pp).AsEnumerable().GroupBy(a => a.user))
                {
                    if (!ValidatePhones(grp.Select(a => a.phone)))
                    {
                        throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.InvalidOperatorPhoneNumber"), grp.Key));
                    }
                }
            }

            // A null ClientCompanyId or ClientUserId gives a null company or client here.
            var company = dc.Companies.FirstOrDefault(c => c.Id == entity.ClientCompanyId);
            var client = dc.Users.FirstOrDefault(u => u.Id == entity.ClientUserId);

            // A non-default rule must name an existing company; default rules may have none.
            if (!entity.IsDefault)
            {
                if (company == null || (company == null && client != null))
                {
                    throw new Exception(ResourceHelper.GeneralResource("Asterisk.CompanyNotSelected"));
                }
            }
            
            if (company != null)
            {
                // The company must be linked to at least one service company.
                if (company.ServiceCompanies == null || company.ServiceCompanies.Count == 0)
                {
                    throw new Exception(ResourceHelper.GeneralResource("Company.CompanyNotSetOnServices"));
                }

                // Only one rule may exist for a given company and client user pair, with both user
                // ids null counted as equal. So a second company-wide rule for the same company is
                // rejected.
                if (dc.AsteriskRoutes.Any(r => r.Id != entity.Id && r.ClientCompanyId == entity.ClientCompanyId && (r.ClientUserId == entity.ClientUserId || (entity.ClientUserId == null && r.ClientUserId == null))))
                {
                    throw new Exception(ResourceHelper.GeneralResource("Asterisk.RuleAlreadyExists"));
                }
            }

            if (client != null)
            {
                // The client user must belong to the rule's company.
                if (client.Company.Id != entity.ClientCompanyId)
                {
                    throw new Exception(ResourceHelper.GeneralResource("Asterisk.UserNotInCompany"));
                }
            }

            if (client != null)
            {
                // The client needs at least one phone, and all of its phones must be valid.
                if (!client.UserPhones.Any() || !ValidatePhones(client.UserPhones.Select(p => p.Phone)))
                {
                    throw new Exception(String.Format(ResourceHelper.GeneralResource("Asterisk.InvalidClientPhoneNumber"), client.Name));
                }
            }

            if (entity.IsDefault)
            {
                // Only one default rule may exist apart from the one being saved.
                if (dc.AsteriskRoutes.Any(r => r.IsDefault && r.Id != entity.Id))
                {
                    throw new Exception(ResourceHelper.GeneralResource("Asterisk.AlreadyHasDefault"));
                }
            }

            // The summary keeps the first five names and adds "..." when there are more, so seven
            // names give "a,b,c,d,e...".
            var executornames = String.Join(",", names.Take(5));
            entity.CachedExecutors = executornames + (names.Count() > 5 ? "..." : "");

            if (entity.IsDefault)
            {
                // A default rule loses its company and user and gets a fixed localized name. This
                // happens after the checks, so those checks still ran against the submitted ids.
                entity.ClientCompanyId = null;
                entity.ClientUserId = null;
                entity.Name = String.Format("*{0}", ResourceHelper.GeneralResource("Common.Default"));
            }
        }

        /// <summary>
        /// Проверка номеров маршрута
        /// </summary>
        /// <param name="phones"></param>
        /// <returns></returns>
        private bool ValidatePhones(IEnumerable<string> phones)
        {
            // A null or empty phone list counts as invalid, which is why a user whose phones are
            // all missing fails.
            if (phones == null || phones.Count() == 0)
            {
                return false;
            }

            // Each number must pass PhoneHelper.IsValidPhoneNumber, called with an empty second
            // argument.
            return phones.All(p => PhoneHelper.IsValidPhoneNumber(p, ""));
        }
    }
}
