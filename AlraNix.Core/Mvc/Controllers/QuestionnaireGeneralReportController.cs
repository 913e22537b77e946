/*
 * Builds a report whose rows are the questions of one chosen questionnaire and whose extra columns
 * are the distinct answer marks. Each cell counts the tasks, narrowed by a task filter, that gave
 * that mark to that question. The questionnaire id comes from the state key
 * tb_questionnaire_field, which InitState or InitStateForEdit reads. CreateColumns stores the
 * marks and CustomFilter stores the filtered tasks, and RowAdded needs both fields, so both must
 * run before it. PrepareDataTable then turns each non-empty count into a link to the questionnaire
 * task report that carries the mark, question, questionnaire and serialized filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Principal;
using System.Web;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Web.Toolkit;
using AlraNix.Security;
using NLog;
using System.Data;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Access is tied to the viewreports role, and each table row is one QuestionnaireQuestion.
    /// </summary>
    [AllowedRole("viewreports")]
    public class QuestionnaireGeneralReportController : ReportBaseController<AlraNixDataContext, QuestionnaireQuestion>
    {
        /// <summary>
        /// The logger is static, so all instances share it, and every constructor call reassigns it
        /// to the class logger.
        /// </summary>
        private static Logger logger;

        readonly ICustomReportModule _reportModule;
        /// <summary>
        /// CreateFilterConditions fills its conditions, InitFilter or EditFilter loads their
        /// values, CustomFilter applies it to tasks, and AddLinks serializes it into each cell
        /// link.
        /// </summary>
        readonly Filter<Task> _taskFilter = new Filter<Task>();

        /// <summary>
        /// This stays 0 when the state holds no parsable number.
        /// </summary>
        private int _questionnaireId = 0;
        /// <summary>
        /// CreateColumns sets these distinct marks of the selected questionnaire, and RowAdded
        /// iterates over them.
        /// </summary>
        private IEnumerable<int> _marks = null;
        /// <summary>
        /// CustomFilter sets these filtered tasks, and RowAdded counts among them for every mark
        /// cell.
        /// </summary>
        private IEnumerable<Task> _tasks = null;

        public QuestionnaireGeneralReportController()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();

            _reportModule = new GeneralReportModule();
            // The column and table configuration is read from this file, and InitStateForEdit
            // passes it to the table state service.
            this.ConfiguratorPath = "wwwroot/CustomReports/Questionnaire/xml/generalreport.xml";
            this.FilterTemplatePath = String.Format("~/views/CustomReports/{0}/filter.haml", _reportModule.FolderName);
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // A missing cookie is passed as a false flag with an empty string, so the current
            // filter setting is chosen without a cookie value.
            string tb_filtersetting = this.Request.Cookies["tb_taskfiltersetting"];
            Domain.Models.Filter.SetCurrentSetting(dc, this.ViewData, tb_filtersetting != null, tb_filtersetting ?? string.Empty, this.Identity.Id, true);
        }

        public override void List()
        {
            this.ViewData["ReportName"] = _reportModule.ReportName;
            this.ViewData["module"] = "questionnairegeneralreport.ivp";

            this.BasePath = "~/views";

            // A request with nolayout, when no layout is already set, renders only the bare table
            // template, with no page scripts or list view.
            if (string.IsNullOrEmpty(this.LayoutPath) && !string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "nolayout")))
            {
                this.LayoutPath = "none";
                this.TemplatePath = "~/views/_reports/table.haml";
            }
            else if (!this.ViewData.Contains("excel"))
            {
                // The full list page with its scripts is set up only when the output is not an
                // Excel export.
                this.RegisterFullPathScripts(String.Format("CustomReports/{0}/js/questionnairereport.js", _reportModule.FolderName),
                    "CustomReports/StatusTransitionsAction/js/main.bundle.js");
                this.TemplatePath = String.Format("~/views/CustomReports/{0}/list.haml", _reportModule.FolderName);
            }

            this.RegisterScript("hiddenfilter.js", "page/filtercore.js", "mydeskfilter.js");
            this.RegisterStylesheet("hiddenfilter.css");

            int year;
            // tb_year goes into ViewData only when it is present and parses as an integer.
            // Otherwise the view gets no year.
            if (!(this.Request.Query["tb_year"].ToString() == "" || this.Request.Query["tb_year"].ToString() == null) && Int32.TryParse(this.Request.Query["tb_year"].ToString(), out year))
            {
                this.ViewData["year"] = year;
            }

            base.List();
        }

        /// <summary>
        /// A row is a question: its Open link opens the question's questionnaire.
        /// </summary>
        public override void View(string entityid)
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // entityid is a question id, and a non-numeric value makes Convert.ToInt32 throw a
                // FormatException.
                int questionId = Convert.ToInt32(entityid);
                // An unknown question yields 0 from FirstOrDefault, so the redirect goes to
                // questionnaire view 0.
                int questionnaireId = dc.QuestionnaireQuestions.Where(x => x.Id == questionId).Select(x => x.QuestionnaireId).FirstOrDefault();
                this.Response.Redirect(String.Format("{0}/questionnaire.ivp/view/{1}", this.Request.PathBase, questionnaireId));
            }
        }

        protected override void InitState(string[] excludeList = null)
        {
            base.InitState();
            // TryParse writes 0 on a missing or invalid value, so a stale id from an earlier call
            // is never kept.
            Int32.TryParse(this.State["tb_questionnaire_field"], out _questionnaireId);
        }

        #region Questionnaire

        public void LoadQuestionnaire()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // State is loaded first so that tb_questionnaire_field below reflects the current
                // request.
                this.InitState();
                this.LayoutPath = "none";
                this.TemplatePath = String.Format("~/views/CustomReports/{0}/questionnaire.haml", _reportModule.FolderName);

                // The selector is filled with all questionnaires, and the state value marks which
                // one is selected.
                this.ViewData["questionnaire"] = dc.Questionnaires.ToList();
                this.ViewData["selectedQuestionnaire"] = this.State["tb_questionnaire_field"];

                this.RenderView();
            }
        }

        public void LoadEditQuestionnaire()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Unlike LoadQuestionnaire, the state here comes from the saved filter named by
                // stateid, not from the request.
                InitStateForEdit(dc);

                this.LayoutPath = "none";
                this.TemplatePath = String.Format("~/views/CustomReports/{0}/questionnaire.haml", _reportModule.FolderName);

                this.ViewData["questionnaire"] = dc.Questionnaires.ToList();
                this.ViewData["selectedQuestionnaire"] = this.State["tb_questionnaire_field"];

                this.RenderView();
            }
        }

        public void InitStateForEdit(AlraNixDataContext dc)
        {
            string strStateId = RequestHelper.QueryForm(this.Request, "stateid");
            int stateId = 0;
            // A missing or non-numeric stateid becomes 0.
            Int32.TryParse(strStateId, out stateId);

            var filter = dc.Filters.FirstOrDefault(f => f.Id == stateId);
            // When no saved filter matches, the settings are empty and the state below starts
            // blank.
            string currentSettings = filter?.SerializeFilter ?? string.Empty;

            //Разделяем состояние и формируем
            string[] keys = null;
            if (this.FilterIndependentKeys != null)
                keys = this.FilterIndependentKeys.Select(x => x.Trim()).ToArray();
            // The independent keys are trimmed before they are passed in, so a key such as "
            // tb_year" matches "tb_year".
            this.TableState = this._tableStateService.GetConfiguredTableState(this.ConfiguratorPath, this.Name, this.ActionKey, keys);

            NameValueCollection settings = StateHelper.DeserializeState(currentSettings);
            // The deserialized settings replace the whole state collection instead of being merged
            // into it.
            this.TableState.State = settings;
            this.TableState.StateId = stateId;

            // The id is parsed only after the saved settings are installed, and it becomes 0 when
            // the value is absent.
            Int32.TryParse(this.State["tb_questionnaire_field"], out _questionnaireId);
        }

        #endregion

        #region EditColumns

        public override void EditColumns()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // A template path that is already set is kept, and the column editor template is
                // only the default.
                if (string.IsNullOrEmpty(this.TemplatePath))
                    this.TemplatePath = this.ColumnsTemplatePath;


                this.LayoutPath = "none";

                // State must be loaded before CreateColumns, because the mark columns depend on
                // _questionnaireId.
                InitStateForEdit(dc);


                this.CreateColumns(dc);
                this.InitColumns();

                // The defaults are page 1, size 50 and count 0. A present but non-numeric value
                // such as "abc" makes TryParse write 0, not the default.
                int page = 1;
                int pageSize = 50;
                int count = 0;
                if (!string.IsNullOrEmpty(this.TableState.State["tb_page"]))
                {
                    Int32.TryParse(this.TableState.State["tb_page"], out page);
                }
                if (!string.IsNullOrEmpty(this.TableState.State["tb_pagesize"]))
                {
                    Int32.TryParse(this.TableState.State["tb_pagesize"], out pageSize);
                }
                if (!string.IsNullOrEmpty(this.TableState.State["count"]))
                {
                    Int32.TryParse(this.TableState.State["count"], out count);
                }
                this.TableState.Page = page;
                this.TableState.PageSize = pageSize;
                this.TableState.Count = count;
                // Paging is computed only after Page, PageSize and Count are assigned from the
                // saved state.
                this.InitPaging();

                this.RenderView();
            }
        }

        #endregion

        #region Filter and Rows

        protected override IQueryable<QuestionnaireQuestion> CustomFilter(AlraNixDataContext dc, IQueryable<QuestionnaireQuestion> query)
        {
            // Rows are produced only after a filter is applied or the columns change. Before that
            // the report is empty.
            if (this.ViewData.Contains("FilterApplied") || this.ViewData.Contains("ColumnsChanged"))
            {
                // The candidate tasks are those with at least one answer in the selected
                // questionnaire, further narrowed by the task filter conditions.
                _tasks = _taskFilter.ApplyFilter(dc.Tasks.Where(x => x.TaskQuestionnaireAnswers.Any(a => a.QuestionnaireAnswer.QuestionnaireQuestion.Questionnaire.Id == _questionnaireId)));

                query = query.Where(x => x.Questionnaire.Id == _questionnaireId);

                return query;
            }

            // A query that is always false keeps the table empty on first load without querying
            // for questions.
            return query.Where(q => false);
        }

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            base.CreateColumns(dc);

            // Questionnaires carry no history here: the report reads the current version.
            var questionnaire = dc.Questionnaires.FirstOrDefault(x => x.Id == _questionnaireId);

            // With no matching questionnaire, no mark columns are added and _marks stays unset.
            if (questionnaire == null)
                return;

            // Marks are collected from every answer of every question and then deduplicated. For
            // example, answers marked 1, 2, 2 and 5 give the columns Mark1, Mark2 and Mark5.
            _marks = questionnaire.QuestionnaireQuestions.SelectMany(q => q.QuestionnaireAnswers).Select(a => a.Mark).Distinct().ToList();
            foreach (int mark in _marks)
            {
                // The column id "Mark" plus the number is the key that RowAdded and AddLinks rely
                // on, and totals are counted for each mark column.
                this.Columns.Add(new Column
                {
                    Id = "Mark" + mark.ToString(),
                    Title = ResourceHelper.GeneralResource("Questionnaire.Mark") + " " + mark.ToString(),
                    ShortTitle = ResourceHelper.GeneralResource("Questionnaire.Mark") + " " + mark.ToString(),
                    SortAlias = null,
                    Width = 5,
                    CountTotal = true,
                    Format = "",
                    CssClass = "numeric",
                    ExcelDataType = "linkid",
                    ExcelWidth = 50
                });
            }
        }

        protected override void RowAdded(AlraNixDataContext dc, object entity, ref System.Data.DataRow dr)
        {
            var question = entity as QuestionnaireQuestion;

            // Rows that are not questions are left untouched.
            if (question == null)
                return;

            var currectDataTable = dr.Table;

            foreach (int mark in _marks)
            {
                string markId = "Mark" + mark.ToString();
                // Only marks whose column exists in this row's table get a value.
                if (currectDataTable.Columns.Contains(markId))
                {
                    // Each task is counted at most once for each question and mark, even when it
                    // holds several matching answers.
                    var count = _tasks.Count(t => t.TaskQuestionnaireAnswers.Any(a => a.QuestionnaireAnswer.QuestionnaireQuestion.Id == question.Id && a.QuestionnaireAnswer.Mark == mark));

                    // A zero count is stored as null, so the cell stays blank and AddLinks makes
                    // no link for it.
                    dr[markId] = count > 0 ? count : null;
                }
            }
        }

        #endregion

        #region EditFilter

        public override void EditFilter()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(this.TemplatePath))
                    this.TemplatePath = this.FilterTemplatePath;
                this.LayoutPath = "none";

                string strStateId = RequestHelper.QueryForm(this.Request, "stateid");
                int stateId = 0;
                Int32.TryParse(strStateId, out stateId);

                CreateFilterConditions(dc, true);

                // A saved filter loads only if it is common (no user) or belongs to the current
                // user. Otherwise the form starts empty.
                var filter = dc.Filters.FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
                string currentSettings = filter?.SerializeFilter ?? string.Empty;

                NameValueCollection col = StateHelper.DeserializeState(currentSettings);

                // The conditions must already exist from CreateFilterConditions, so the saved
                // values can be bound to them.
                _taskFilter.Init(col);

                // The name is quote-escaped for the view and is empty when there is no filter.
                this.ViewData["FilterName"] = HtmlHelper.EscapeQuotes(filter?.Name ?? string.Empty);
                this.ViewData["Filter"] = _taskFilter;
                this.ViewData["EditFilterId"] = stateId;
                // A missing filter counts as common, as does one whose UserId is null.
                bool isCommon = filter != null ? !filter.UserId.HasValue : true;
                // Saving is allowed for the user's own filter, or for a common one when the user
                // holds editfilters, and in both cases only if the table state service permits
                // saving from the popup for this controller and action.
                this.ViewData["CanSaveFromPopup"] = (!isCommon || isCommon && this.Principal.IsInRole("editfilters")) && this._tableStateService.CanSaveFromPopup(this.TableState.ControllerName, this.TableState.ActionName);
                this.ViewData["IsCommonFilter"] = isCommon.ToString();

                this.RenderView();
            }
        }

        protected override void InitFilter(bool isEmpty = false)
        {
            // The filter values come from the current table state, not from a saved filter record.
            _taskFilter.Init(this.State);
            this.ViewData["Filter"] = this._taskFilter; ;

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // A missing StateId is passed as 0 to look up the state name.
                this.ViewData["FilterName"] = HtmlHelper.EscapeQuotes(this._tableStateService.GetStateName(dc, this.TableState.StateId ?? 0));
            }

            this.ViewData["EditFilterId"] = this.TableState.StateId;
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // Date conditions use the current user's time zone.
            TimeZoneInfo timeZoneInfo = this.Identity.GetTimeZoneInfo();
            this._taskFilter.Conditions.Add(new SelectFilterCondition<Task>("statusid", ResourceHelper.GeneralResource("Reports.Status")
                , dc.Status.OrderBy(s => s.SortOrder)));
            var taskTypes = dc.TaskTypes.OrderBy(tt => tt.SortOrder);
            // The type condition is offered only when more than one task type exists.
            if (taskTypes.Count() > 1)
                this._taskFilter.Conditions.Add(new SelectFilterCondition<Task>("typeid", ResourceHelper.GeneralResource("Reports.Type")
                    , taskTypes));

            // priority filter
            this._taskFilter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", ResourceHelper.GeneralResource("Reports.Priority")
                    , dc.Priorities.OrderBy(p => p.SortOrder)));
            this._taskFilter.Conditions.Add(new DateFilterCondition<Task>("deadline", ResourceHelper.GeneralResource("Reports.Deadline"), timeZoneInfo, true));
            this._taskFilter.Conditions.Add(new NumericFilterCondition<Task>("id", ResourceHelper.GeneralResource("Reports.Number")));
            this._taskFilter.Conditions.Add(new StringFilterCondition<Task>("name", ResourceHelper.GeneralResource("Reports.Named")));
            this._taskFilter.Conditions.Add(new StringFilterCondition<Task>("description", ResourceHelper.GeneralResource("Reports.Description")));
            // Category and asset lists are queried only when the filter form is rendered.
            // Otherwise these conditions get null data sources.
            IQueryable<Category> categoryDs = render ? dc.Categories.AsQueryable() : null;
            this._taskFilter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", ResourceHelper.GeneralResource("Reports.Categories"), render ? categoryDs : null));
            this._taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskExecutors", "UserId", "TaskId"
                , ResourceHelper.GeneralResource("Reports.Performers"), dc.Users.OrderBy(u => u.Name)
                , this.Identity.Id, "service.ivp/findexecutors/0", "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=", false));
            this._taskFilter.Conditions.Add(new SelectFilterCondition<Task>("executorgroupid", ResourceHelper.GeneralResource("Task.ExecutorGroup")
                , dc.ExecutorGroups.OrderByDescending(s => s.Name)));
            this._taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskParticipants", "UserId", "TaskId"
                , ResourceHelper.GeneralResource("Reports.Observers"), dc.Users.OrderBy(u => u.Name)
                , this.Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=", false));
            this._taskFilter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", ResourceHelper.GeneralResource("Reports.Applicant"), dc.Users.OrderBy(u => u.Name)
                , this.Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid="));
            this._taskFilter.Conditions.Add(new NumericFilterCondition<Task>("CompletionStatus", ResourceHelper.GeneralResource("Reports.Completed")));
            this._taskFilter.Conditions.Add(new NumericFilterCondition<Task>("hours", ResourceHelper.GeneralResource("Reports.Hours"), true));
            this._taskFilter.Conditions.Add(new NumericFilterCondition<Task>("price", ResourceHelper.GeneralResource("Reports.Price"), true));
            this._taskFilter.Conditions.Add(new ExistsFilterCondition<Task>("TaskFiles", "TaskId", ResourceHelper.GeneralResource("Reports.Attachments")));
            this._taskFilter.Conditions.Add(new DateFilterCondition<Task>("created", ResourceHelper.GeneralResource("Reports.DateCreated"), timeZoneInfo, false));
            this._taskFilter.Conditions.Add(new DateFilterCondition<Task>("changed", ResourceHelper.GeneralResource("Reports.DateChanged"), timeZoneInfo, true));
            this._taskFilter.Conditions.Add(new DateFilterCondition<Task>("closed", ResourceHelper.GeneralResource("Reports.DateClosed"), timeZoneInfo, true));
            this._taskFilter.Conditions.Add(new DateFilterCondition<Task>("LastStatusChangedDate", ResourceHelper.GeneralResource("Task.LastStatusChangedDate"), timeZoneInfo, true));
            this._taskFilter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate", ResourceHelper.GeneralResource("Reports.DateLabor")));
            this._taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", ResourceHelper.GeneralResource("Reports.TimeExpired")));
            this._taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", ResourceHelper.GeneralResource("Reports.DeadlineExpired")));
            var taskAssetsQuery = render ? dc.Assets.OrderBy(a => a.Name) : null;
            this._taskFilter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId"
                , ResourceHelper.GeneralResource("Task.Actives"), taskAssetsQuery
                , this.Identity.Id, "asset.ivp/findassets", "assettable.ivp/select"));
            this._taskFilter.Conditions.Add(new ManualFilterCondition<Task>("manual", ResourceHelper.GeneralResource("Task.More"), ""));
        }

        #endregion

        #region sql result

        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            // Every row's Id column must hold an integer question id, and it becomes the
            // tb_questionid of the links.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];

                int id = Convert.ToInt32(dr["Id"].ToString());

                this.AddLinks(id, dr);
            }
        }

        #endregion

        #region methods

        private void AddLinks(int id, DataRow dr)
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // The current user is loaded once for each row, for the service desk base path
                // used in Excel links. First throws if the user is not found.
                User user = dc.Users.First(u => u.Id == this.Identity.Id);
                foreach (DataColumn col in dr.Table.Columns)
                {
                    // Only non-empty mark cells are rewritten, so the blank cells left by RowAdded
                    // stay blank.
                    if (col.ColumnName.StartsWith("Mark") && dr[col] != null && dr[col] != DBNull.Value)
                    {
                        // The mark is parsed from the column name, so "Mark5" gives 5.
                        int mark = Convert.ToInt32(col.ColumnName.Substring(4));
                        // The task filter is serialized into every link, so the target report can
                        // reapply the same conditions.
                        string filter = this._taskFilter.Serialize();
                        if (this.ViewData.ContainsKey("excel"))
                        {
                            // For Excel, the link is absolute and its query is encoded in text
                            // form: "&" becomes "_and_", "<" becomes "_less_", ">" becomes
                            // "_more_" and a space becomes "_gap_". The count is appended after a
                            // space.
                            dr[col] = string.Format("{5}/redirect.htm?page=questionnairetaskreport.ivp/list_que_reset=true_and_tb_mark={0}_and_tb_questionid={1}_and_tb_questionnaire_field={2}_and_{3} {4}",
                                mark, id, this._questionnaireId, filter.Replace("&", "_and_").Replace("<", "_less_").Replace(">", "_more_").Replace(" ", "_gap_"), dr[col], user.GetServiceDeskPath().TrimEnd('/')); 
                        }
                        else
                        {
                            // In the HTML table, the count becomes anchor text, and the serialized
                            // filter is HTML-encoded inside the href.
                            dr[col] = String.Format("<a href=\"questionnairetaskreport.ivp/list?reset=true&tb_mark={0}&tb_questionid={1}&tb_questionnaire_field={2}&{3}\">{4}</a>",
                                mark, id, this._questionnaireId, HttpUtility.HtmlEncode(filter), dr[col]); 
                        }
                    }
                }
            }
        }

        #endregion
    }
}
