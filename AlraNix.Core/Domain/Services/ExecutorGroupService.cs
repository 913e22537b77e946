/*
 * Backs the executor-group table and its edit form. Rows are filtered by archive state and by how
 * they relate to a chosen service, and each row is decorated with HTML-encoded executor names and
 * links. On submit, the group's executors, observers and companies are synced with the posted id
 * arrays before the base saves. Lookup helpers return plain pipe-separated text, and the
 * service-link methods persist their changes at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using AlraNix.Specifications;

namespace AlraNix.Domain.Services
{
    public class ExecutorGroupService : TableService<ExecutorGroup, ExecutorGroupViewModel, ExecutorGroupSubmitModel, IExecutorGroup>
    {
        #region Constructors

        /// <summary>
        /// Registers the row formatter and the row-added hook as delegates on the base table
        /// service.
        /// </summary>
        public ExecutorGroupService(AlraNixDataContext dc, ITableStateService tableStateService, IMapper mapper) : base(dc, tableStateService, mapper)
        {
            FormatRow = FormatRowMethod;
            RowAdded = _RowAdded;
        }

        #endregion Constructors

        #region Overrides


        /// <summary>
        /// Runs only when the table has an "ExecutorGroup" column, and fills that cell with a
        /// link-bearing span listing the group's executors.
        /// </summary>
        protected void _RowAdded(AlraNixDataContext dc, TableState state, object entity, DataRow dr)
        {
            if (dr.Table.Columns.Contains("ExecutorGroup"))
            {
                var en = entity as ExecutorGroup;
                // Leaders are wrapped in bold tags before sorting, so the tag is part of the sort
                // key. Only the first five of the sorted names are kept; with seven executors,
                // five names are shown and "..." is appended.
                string executors = string.Join(", ", en.ExecutorGroupExecutors.Select(s => (s.IsGroupLeader ? "<b>" : "") + WebUtility.HtmlEncode(s.User.Name) + (s.IsGroupLeader ? "</b>" : "")).OrderBy(s => s).Take(5));
                if (en.ExecutorGroupExecutors.Count > 5)
                    executors += "...";
                executors = $@"<span class=""executors"" rel=""executorgroup/getexecutorsdescription?id={en.Id}"">{executors}</span>";
                dr["ExecutorGroup"] = new ElvetixTableColumnData { Value = executors };
            }
        }

        public void CheckExecutorsCount(int userid)
        {
            SecurityHelper.CanAddAsExecutorGroupExecutor(_dc, userid);
        }

        public NameValueCollection FormatRowMethod(object entity, TableState tableState, bool excel)
        {
            var data = TableDataService.FormatRow(entity, tableState, excel);

            // In select mode each cell gets an onclick that calls addSelectedGroups with the row
            // placeholder. Other modes get plain links.
            if (tableState.ActionName == "select")
                data.AddLinksToCell(tableState, property: "onclick=\"return addSelectedGroups({0})\"");
            else
                data = data.AddLinksToCell(tableState);

            return data;
        }

        public override IQueryable ConvertQueryToResult(IQueryable<ExecutorGroup> query)
        {
            return base.ConvertQueryToResult(query);
        }

        public List<ExecutorGroupExecutor> GetExecutors(int id)
        {
            // Single throws if no group has this id.
            return _dc.ExecutorGroups.Single(x => x.Id == id).ExecutorGroupExecutors.ToList();
        }

        public List<TaskObserver> GetObserversList(int id)
        {
            // Projects each observer into a TaskObserver holding the user's id, name and company
            // name.
            return _dc.ExecutorGroups.Single(x => x.Id == id).ExecutorGroupObservers.Select(s => new TaskObserver { Id = s.UserId, Name = s.User.Name, Company = s.User.Company.Name}).ToList();
        }

        #endregion Overrides

        #region Overrided Methods

        protected override IQueryable<ExecutorGroup> Filter(TableState tableState, IQueryable<ExecutorGroup> query)
        {
            // Archived groups cannot be picked in select mode.
            if (tableState.ActionName == "select")
                query = query.Where(e => !e.IsArchive);

            int serviceId;
            // A missing, non-numeric or zero service id skips the service filter entirely.
            if (int.TryParse(tableState.State["tb_serviceid"], out serviceId) && serviceId != default(int))
            {
                // The mode defaults to SERVICEGROUPS and is matched case-insensitively through
                // ToUpper. An unrecognised mode applies no service filter.
                switch (string.IsNullOrEmpty(tableState.State["tb_mode"]) ? "SERVICEGROUPS" : tableState.State["tb_mode"].ToUpper())
                {
                    case "SERVICEGROUPS":
                        query = query.Where(x => x.ServiceExecutorGroups.Any(s => s.ServiceId == serviceId));
                        break;

                    case "NOTONSERVICE":
                        // All is true for an empty set, so groups linked to no service also match.
                        query = query.Where(x => x.ServiceExecutorGroups.All(s => s.ServiceId != serviceId));
                        break;
                }
            }
            return query;
        }

        protected override void PrepareView(ExecutorGroupViewModel viewModel, ExecutorGroup model, IAlraNixIdentity identity)
        {
            viewModel.ExecutorGroupCompanies = model.ExecutorGroupCompanies.ToList();
            viewModel.ExecutorGroupExecutors = model.ExecutorGroupExecutors.ToList();
            viewModel.ExecutorGroupObservers = model.ExecutorGroupObservers.ToList();
        }

        protected override void BeforeSubmit(ExecutorGroup model, ExecutorGroupSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // SaveExecutors runs first and throws when no executor ids are posted, so observers
            // and companies are not touched on that failure.
            SaveExecutors(model, submitModel);
            SaveObservers(model, submitModel);
            model.ExecutorGroupCompanies.UpdateEntitySet("CompanyId", submitModel.cids ?? new int[] { }, _dc);
        }

        private void SaveExecutors(ExecutorGroup entity, ExecutorGroupSubmitModel submitModel)
        {
            // A null array becomes empty and then triggers the required-executor error below.
            int[] ids = submitModel.eids ?? new int[] { };
            var teamleaderid = submitModel.groupleader;
            var groupoperators = submitModel.groupoperators ?? new int[] { };

            if (ids.Count() == 0)
                throw new Exception(ResourceHelper.GeneralResource("ExecutorGroup.ExecutorRequired"));

            // Existing executor rows whose user is no longer posted are queued for deletion.
            // Matching rows are updated in place, not recreated.
            _dc.ExecutorGroupExecutors.RemoveRange(entity.ExecutorGroupExecutors.Where(x => !ids.Contains(x.UserId)));

            var executors = new List<ExecutorGroupExecutor>();

            foreach (int id in ids)
            {
                var ege = entity.ExecutorGroupExecutors.FirstOrDefault(x => x.UserId == id);
                if (ege != null)
                {
                    // A groupleader value of 0 means no leader, so no executor is flagged when it
                    // is zero.
                    ege.IsGroupLeader = id == teamleaderid && teamleaderid != 0;
                    ege.IsGroupOperator = groupoperators.Contains(id);
                }
                else
                {
                    // First throws if the posted id matches no user.
                    var user = _dc.Users.First(x => x.Id == id);
                    ege = new ExecutorGroupExecutor { IsGroupLeader = id == teamleaderid && teamleaderid != 0, User = user, IsGroupOperator = groupoperators.Contains(id) };
                    entity.ExecutorGroupExecutors.Add(ege);
                }
                executors.Add(ege);
            }
            var executorsCache = new List<string>();
            // The leader, when present, is bolded and added once. Everyone else is added as a
            // plain encoded name.
            var teamleader = executors.FirstOrDefault(x => x.IsGroupLeader);
            if(teamleader != null)
                executorsCache.Add(string.Format("<b>{0}</b>", WebUtility.HtmlEncode(teamleader.User.Name)));
            executorsCache.AddRange(executors.Where(x => teamleader == null || !(x.UserId == teamleader.UserId)).Select(x => WebUtility.HtmlEncode(x.User.Name)));
            // The sort applies to the whole list, including the bolded leader. With six executors
            // the cache holds five names followed by "...".
            entity.ExecutorsCache = string.Join(", ", executorsCache.OrderBy(x=>x).Take(5).ToArray());
            if (executorsCache.Count() > 5)
                entity.ExecutorsCache = entity.ExecutorsCache + "...";
        }

        private void SaveObservers(ExecutorGroup entity, ExecutorGroupSubmitModel submitModel)
        {
            int[] ids = submitModel.oids ?? new int[] { };
            // Observers follow the same remove-then-add sync as executors but carry no flags, so
            // existing rows are left unchanged.
            _dc.ExecutorGroupObservers.RemoveRange(entity.ExecutorGroupObservers.Where(x => !ids.Contains(x.UserId)));

            foreach (int id in ids)
            {
                var ege = entity.ExecutorGroupObservers.FirstOrDefault(x => x.UserId == id);
                if (ege == null)
                {
                    var user = _dc.Users.First(x => x.Id == id);
                    ege = new ExecutorGroupObserver { User = user };
                    entity.ExecutorGroupObservers.Add(ege);
                }
            }
        }
        /// <summary>
        /// Returns up to maxNumber non-archived users ordered by name, one "Name|Id|Company" line
        /// each. An empty or null search yields an empty string.
        /// </summary>
        public string FindUsers(string search, int maxNumber = 10)
        {
            if (string.IsNullOrEmpty(search))
                return "";

            var data = _dc.Users
                .Where(UserSpecification.Search(search).And(UserSpecification.NotArchive()).Predicate)
                .OrderBy(e => e.Name)
                .Take(maxNumber)
                .Select(e => new { e.Id, e.Name, Company = e.Company.Name })
                .ToList();

            StringBuilder result = new StringBuilder();
            foreach (var v in data)
            {
                result.AppendLine(string.Format("{0}|{1}|{2}", v.Name, v.Id, v.Company));
            }
            return result.ToString();
        }

        /// <summary>
        /// Same line format as FindUsers, with "FullName|Id" per non-archived company, ordered by
        /// full name.
        /// </summary>
        public string FindCompanies(string search, int maxNumber = 10)
        {
            if (string.IsNullOrEmpty(search))
                return "";

            var data = _dc.Companies.Where(CompanySpecifications.SearchCompany(search).Predicate)
                .Where(e => !e.IsArchive)
                .OrderBy(x => x.FullName)
                .Take(maxNumber)
                .Select(x => new { x.FullName, x.Id })
                .ToList();

            StringBuilder result = new StringBuilder();
            foreach (var v in data)
            {
                result.AppendLine(string.Format("{0}|{1}", v.FullName, v.Id));
            }
            return result.ToString();
        }

        public List<ServiceExecutorGroup> Services(int id)
        {
            return _dc.ServiceExecutorGroups.Where(e => e.ExecutorGroupId == id).ToList();
        }

        /// <summary>
        /// A null array is a no-op. Otherwise one link is created per element and saved
        /// immediately. First throws if the group does not exist.
        /// </summary>
        public void AddServices(int id, int[] serviceIds)
        {
            if (serviceIds == null)
                return;
            _dc.ExecutorGroups.First(e => e.Id == id).ServiceExecutorGroups.AddRange(serviceIds.Select(e => new ServiceExecutorGroup { ServiceId = e }));
            _dc.SubmitChanges();
        }

        public void DeleteServices(int id, int[] serviceIds)
        {
            if (serviceIds == null)
                return;
            // Deletes only links that belong to this group and whose service id is in the given
            // array, then saves immediately.
            _dc.ServiceExecutorGroups.RemoveRange(_dc.ServiceExecutorGroups.Where(e => e.ExecutorGroupId == id && serviceIds.Contains(e.ServiceId)));
            _dc.SubmitChanges();
        }
        #endregion Overrided Methods

    }
}
