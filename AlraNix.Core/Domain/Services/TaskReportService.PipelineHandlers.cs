/*
 * Steps of the task report pipeline: each handler first awaits next(this) and then works on what
 * the rest of the chain returned, logging its own name to _LogText. HandleAutoParams narrows an
 * IQueryable of tasks by archive flag, the current user's involvement, state, category, text
 * search, dates, form-data values and id lists. HandleFullQuery passes its input through
 * unchanged, HandleDataTable turns a query into a DataTable, and HandleStimulReport registers a
 * DataTable with a report and loads its template.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using AlraNix.Common;
using AlraNix.Common.Enums;
using AlraNix.Common.Helpers;
using AlraNix.Data;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Domain.ViewModels.Task;
using LinqKit;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Services
{
    public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam>
    {
        /// <summary>
        /// Сформировать запрос для данных (выборка id только)
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="next">Следующий обработчик</param>
        /// <returns>Сформированный запрос</returns>
        public async Task<object> HandleAutoParams(ApplicationDbContext dc, Func<BaseReportService<Models.Task, TaskReportParam>, Task<object>> next)
        {
            _LogText.AppendLine("HandleAutoParams");
            // Filtering is applied to the query produced further down the chain, so this handler
            // only narrows what it receives.
            var nextQuery = await next(this);
            // Anonymous requests get the downstream result back unfiltered.
            if(AppServicesHelper.IsAuthenticated == false) {
            	return nextQuery;
            }
            int exid = AppServicesHelper.CurrentUserID(dc);
            IQueryable<Models.Task> query = nextQuery as IQueryable<Models.Task>;
            // If the downstream result is not a task query, the handler returns null.
            if (query == null)
            {
                return query;
            }
            if (ReportParam.IsArchive)
            {
                query = query.Where(t => t.Archive != null);
            }
            else
            {
                query = query.Where(t =>  t.Archive == null);
            }
            TaskReportParam reportParam = this.ReportParam as TaskReportParam;
            // Each builder starts from false and is widened by Or, so a task passes when any
            // clause holds; here the current user must be executor, responsible or author, a
            // deputy of one of them, a member of an executor group on the task, or a watcher.
            var userCondition = PredicateBuilder.New<Models.Task>(false);
            userCondition.Or(x => x.ExecutorID == AppServicesHelper.CurrentUserID(dc));
            userCondition.Or(x => x.Executor.Deputies.Any(_ => _.ExecutorId == AppServicesHelper.CurrentUserID(dc)));
            userCondition.Or(x => x.ResponsibleUserID == AppServicesHelper.CurrentUserID(dc));
            userCondition.Or(x => x.ResponsibleUser.Deputies.Any(_ => _.ExecutorId == AppServicesHelper.CurrentUserID(dc)));
            userCondition.Or(x => x.TaskExecutorGroups.Any(_ => _.ExecutorGroup.ExecutorGroupUsers.Any(t => t.ExecutorID == AppServicesHelper.CurrentUserID(dc))));
            userCondition.Or(x => x.TaskWatchers.Any(_ => _.ExecutorID == AppServicesHelper.CurrentUserID(dc)));
            userCondition.Or(x => x.AuthorUserID == AppServicesHelper.CurrentUserID(dc));
            userCondition.Or(x => x.AuthorUser.Deputies.Any(_ => _.ExecutorId == AppServicesHelper.CurrentUserID(dc)));
       
            var stateCondition = PredicateBuilder.New<Models.Task>(false);
            foreach (var item in ReportParam.StateIds)
            {
                // Each lambda keeps its own item, since foreach variables are per iteration. A
                // task of state type 4 passes unless item is 4 and DataForEvaluationOfTask is
                // exactly the string "true", when it passes only with no TaskCommentsMark; other
                // tasks pass when StateID equals item. With StateIds {4} and the flag set, a
                // type-4 task with one mark is dropped and one with none is kept.
                var paramForEvaluation = reportParam.DataForEvaluationOfTask == "true" && item == 4;
                stateCondition.Or(task => 
                                  (task.State.TypeID == 4 && 
                                        (paramForEvaluation == true && task.TaskCommentsMark.Count == 0 || paramForEvaluation == false))
                                   ||
                                  (task.State.TypeID != 4 && task.StateID == item));
            }

            var taskCondition = PredicateBuilder.New<Models.Task>(false);
            foreach (var item in ReportParam.TaskIdsForDepartment)
            {
                // One clause per department id, matched against the task instance's department.
                taskCondition.Or(task => task.Instance.DepartmentID == item);
            }


            var executorCondition = PredicateBuilder.New<Models.Task>(false);
            foreach (var item in ReportParam.ExecutorIds)
            {
                // An executor id matches the task's executor, the executor id of its deputy, or a
                // member of any executor group on the task.
                executorCondition.Or(task => 
                                  task.ExecutorID == item ||
                                   task.Deputy.ExecutorId == item ||
                                      task.TaskExecutorGroups.Any(_ => _.ExecutorGroup.ExecutorGroupUsers.Any(t => t.ExecutorID == item))
                                        );
            }


            var responsibleUserCondition = PredicateBuilder.New<Models.Task>(false);
            foreach (var item in ReportParam.ResponsibleUserIds)
            {
                // A responsible-user id matches the author or the responsible user, or a deputy of
                // either.
                responsibleUserCondition.Or(task => 
                                  task.AuthorUserID == item        ||
                                    task.AuthorUser.Deputies.Any(_ => _.ExecutorId == item) ||
                                       task.ResponsibleUserID == item ||
                                          task.ResponsibleUser.Deputies.Any(_ => _.ExecutorId == item));
            }


            var authorCondition = PredicateBuilder.New<Models.Task>(false);
            foreach (var item in ReportParam.AuthorUserIds)
            {
                authorCondition.Or(task => 
                                  task.AuthorUserID == item        ||
                                    task.AuthorUser.Deputies.Any(_ => _.ExecutorId == item));
            }

            // Users limited to their subdivision see only tasks whose workflow scheme is in their
            // task model list; the list is materialized so EF Core turns Contains into an IN test,
            // and the null checks run before .Value.
            if (dc.CanSeeOnlyHisSubdivisionTasks(exid))
            {
              var tmodelIds = model.GetTaskModels(dc, exid).ToList();
              query = query.Where(t => t.Instance != null && t.Instance.WorkflowScheme != null && tmodelIds.Contains(t.Instance.WorkflowSchemeID.Value));
            }

            // AsExpandable lets LinqKit expand the built predicates before EF Core translates the
            // query.
            query = query.AsExpandable().Where(userCondition);
            query = query.AsExpandable().Where(stateCondition);
            // A null or empty category list applies no category filter.
            query = query
              .Where(t =>
                 ReportParam.CategoryIds == null || !ReportParam.CategoryIds.Any()
                 ||
                 ReportParam.CategoryIds.Contains(t.CategoryID)
                 );


            // A double quote anywhere switches to literal substring search with quotes stripped;
            // otherwise PostgreSQL full-text search with the russian configuration is used.
            // Example: quoted "annual report" matches that exact text, while unquoted annual
            // report matches text holding both words in any order. Name, text, comment texts and
            // attached file names are searched, and any hit keeps the task.
            if (!string.IsNullOrEmpty(reportParam.Search))
            {
                var quotes = reportParam.Search.IndexOf('"') > -1;
                var search = quotes ? reportParam.Search.Replace("\"", string.Empty) : reportParam.Search;

                query = query
                  .Where(d =>
                       (!string.IsNullOrEmpty(d.Name) 
                            && (quotes 
                                    && d.Name.Contains(search)
                                || !quotes 
                                    && EF.Functions.ToTsVector("russian", d.Name).Matches(EF.Functions.PlainToTsQuery("russian", search))))
                    || (!string.IsNullOrEmpty(d.Text)
                            && (quotes
                                    && d.Text.Contains(search)
                                || !quotes
                                    && EF.Functions.ToTsVector("russian", d.Text).Matches(EF.Functions.PlainToTsQuery("russian", search))))
                       || d.TaskComments.Any(comment => !string.IsNullOrEmpty(comment.Text)
                                                            && (quotes
                                                                    && comment.Text.Contains(search)
                                                                || !quotes
                                                                    && EF.Functions.ToTsVector("russian", comment.Text).Matches(EF.Functions.PlainToTsQuery("russian", search)))) ||
                       d.TaskFiles.Any(taskFile => (taskFile.FileName != null
                                                        && (quotes
                                                               && taskFile.FileName.Contains(search)
                                                           || !quotes
                                                                && EF.Functions.ToTsVector("russian", taskFile.FileName).Matches(EF.Functions.PlainToTsQuery("russian", search))))
                                                              || taskFile.Name != null
                                                                  && (quotes
                                                                         && taskFile.Name.Contains(search)
                                                                     || !quotes
                                                                          && EF.Functions.ToTsVector("russian", taskFile.Name).Matches(EF.Functions.PlainToTsQuery("russian", search))))
                  );
            }

            // Keeps department tasks where the user is leader and there is no assistant, where the
            // user is leader and the assistant did not author the task, or where the user is
            // assistant, a leader is set and the leader did not author it. Example: leader 7,
            // assistant 9: for user 7 a task authored by 9 is dropped and one authored by 12 is
            // kept.
            if (reportParam.DataForLead)
            {
              query =
                query
                .Where(t => t.Instance != null && t.Instance.Department != null
                  && (
                    (t.Instance.Department.DepartmentLeaderId == exid && t.Instance.Department.DepartmentLeaderAssistantId == null)
                    || (t.Instance.Department.DepartmentLeaderId == exid && t.Instance.Department.DepartmentLeaderAssistantId != null && t.AuthorUserID != t.Instance.Department.DepartmentLeaderAssistantId)
                    || (t.Instance.Department.DepartmentLeaderAssistantId == exid && t.Instance.Department.DepartmentLeaderId != null && t.AuthorUserID != t.Instance.Department.DepartmentLeaderId)
                  ));


                // Unless all states are requested, only backlog and in-progress state categories
                // remain.
                if (!reportParam.DataAllStates)
                    query = query.Where(t => t.State.Type.StateCategory == StateCategory.Backlog || t.State.Type.StateCategory == StateCategory.InProgress);

            }

            if (reportParam.ExecutorToControl == true)
            {
              // Keeps tasks the user validates or whose instance id is in the list from
              // TaskHelpers.
              var taskidsfordepartment = TaskHelpers.getTaskidsfordepartment(dc);
              query = query.Where(t => t.ValidatorUserID == exid || taskidsfordepartment.Contains(t.InstanceID.Value));
            }

            if (reportParam.TaskFreeUser == true) {
				// The data context applies the access rule; its returned query replaces the
				// current one.
				query = dc.defineAccessTask(query, exid);
			}
			
            // Both creation-date bounds are inclusive and independent, so either may be set alone.
            if(ReportParam.CreationDateFrom != null) {
            	query = query.Where(t => t.CreationDate >= ReportParam.CreationDateFrom);
            }
            if(ReportParam.CreationDateTo != null) {
            	query = query.Where(t => t.CreationDate <= ReportParam.CreationDateTo);
            }

            if (reportParam.ProjectName.IsParamPassed())
                query = query.Where(t => t.Instance.Name.Contains(reportParam.ProjectName));

            // Form-data filters compare the stored value of the given property id with the passed
            // text exactly.
            if (reportParam.TaskProperty_categoryCode.IsParamPassed())
                query = query.Where(t => t.TaskFormData.Any(c => c.TaskEntityPropertyID == 1919 && c.PropertyValue == reportParam.TaskProperty_categoryCode));

            if (reportParam.TaskProperty_naprDir.IsParamPassed())
                query = query.Where(t => t.TaskFormData.Any(c => c.TaskEntityPropertyID == 925 && c.PropertyValue == reportParam.TaskProperty_naprDir));

            if (reportParam.Attention == true)
            {
                query = query.Where(t => t.Priority == TaskPriority.High);
            }
           
            // Each execution-date bound is a separate Any over form data, so From and To may be
            // met by different rows of the same property; rows without a date are ignored.
            if (reportParam.StartExecutionDateFrom != null)
            {
                query = query.Where(t => t.TaskFormData.Any(c => c.TaskEntityPropertyID == TaskModelEntityProperty.StartExecutionDatePropertyId && c.PropertyDate != null && c.PropertyDate >= ReportParam.StartExecutionDateFrom));
            }

            if (reportParam.StartExecutionDateTo != null)
            {
                query = query.Where(t => t.TaskFormData.Any(c => c.TaskEntityPropertyID == TaskModelEntityProperty.StartExecutionDatePropertyId && c.PropertyDate != null && c.PropertyDate <= ReportParam.StartExecutionDateTo));
            }

            if (reportParam.EndExecutionDateFrom != null)
            {
                query = query.Where(t => t.TaskFormData.Any(c => c.TaskEntityPropertyID == TaskModelEntityProperty.EndExecutionDatePropertyId && c.PropertyDate != null && c.PropertyDate >= ReportParam.EndExecutionDateFrom));
            }

            if (reportParam.EndExecutionDateTo != null)
            {
                query = query.Where(t => t.TaskFormData.Any(c => c.TaskEntityPropertyID == TaskModelEntityProperty.EndExecutionDatePropertyId && c.PropertyDate != null && c.PropertyDate <= ReportParam.EndExecutionDateTo));
            }


            // The id-list conditions are applied last; each is an OR over its list, and the four
            // are ANDed.
            query = query.AsExpandable().Where(taskCondition);
            query = query.AsExpandable().Where(executorCondition);
            query = query.AsExpandable().Where(responsibleUserCondition);
            query = query.AsExpandable().Where(authorCondition);

            reportParam.StateTypeIds = null;
          
            if (ReportParam.StateTypeIds != null && ReportParam.StateTypeIds.Length > 0)
            {
              query = query.Where(
                t =>
                  ReportParam.StateTypeIds.Contains(t.State.TypeID));
            }

            // Debug capture: finds a non-public instance property named Trace on the connection's
            // runtime type, clears its StringBuilder, runs the query with Take(1) so SQL is sent,
            // then appends the captured text. This costs one extra database round trip; without
            // such a property only the header line is logged.
            if(_LogText != null) {
            	_LogText.AppendLine("HandleAutoParams.query:");
            	var trace = dc.Database.GetDbConnection().GetType().GetTypeInfo().GetProperty("Trace", BindingFlags.Instance | BindingFlags.NonPublic);
            	if(trace != null) {
            		var value = trace.GetValue(dc.Database.GetDbConnection(), null) as StringBuilder;
            		if(value != null) {
            			value.Clear();
            		}
            	}
            	
            	var c = query.Take(1).ToList();
            	
            	if(trace != null) {
            		var value = trace.GetValue(dc.Database.GetDbConnection(), null) as StringBuilder;
            		if(value != null) {
            			var tr = value.ToString();
            			if(!string.IsNullOrEmpty(tr)) {
            				_LogText.AppendLine($"query:{tr}");
            			}
            		}
            	}
            }
            
            // The filtered query itself is returned, not materialized results.
            return query;
        }

        /// <summary>
        /// Сформировать ViewModel для данных 
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="next">Следующий обработчик</param>
        /// <returns>Сформированный список VM</returns>
        public async Task<object> HandleFullQuery(ApplicationDbContext dc, Func<BaseReportService<Models.Task, TaskReportParam>, Task<object>> next)
        {
            _LogText.AppendLine("HandleFullQuery");
            // Passes the downstream result through unchanged.
            var nextQuery = await next(this);
            return nextQuery;
        }

        /// <summary>
        /// Сформировать DataTable для последующего преобразования в представление в StimulSoft (Build Columns)
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="next">Следующий обработчик</param>
        /// <returns>Сформированная DataTable</returns>
        public async System.Threading.Tasks.Task<object> HandleDataTable(ApplicationDbContext dc, Func<BaseReportService<Models.Task, TaskReportParam>, Task<object>> next)
        {
            _LogText.AppendLine("HandleDataTable");
            var nextQuery = await next(this);
            // The cast is to non-generic IQueryable; PrepareDataTable gets null if the result is
            // not a query.
            var query = nextQuery as IQueryable;
            var dt = PrepareDataTable(dc, query);
            return dt;
        }

        /// <summary>
        /// Сформировать отчет по готовым данным
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="next">Следующий обработчик</param>
        /// <returns>Сформированный отчет</returns>
        public async System.Threading.Tasks.Task<object> HandleStimulReport(ApplicationDbContext dc, Func<BaseReportService<Models.Task, TaskReportParam>, Task<object>> next)
        {
            _LogText.AppendLine("HandleStimulReport");
            var nextQuery = await next(this);
            var dt = nextQuery as DataTable;

            // The DataTable from the chain is registered under the name "Table" and further data
            // through RegData before the template is loaded from a path relative to the working
            // directory.
            var report = GetStiReport();
            report.RegData("Table", dt);
            RegData(report);
            report.Load("wwwroot/StiReports/tasksreport.mrt");

            return report;
        }
    }
}
