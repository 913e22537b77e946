/*
 * Builds a task report restricted to one selected questionnaire, with one numeric column per
 * question of that questionnaire. The selected questionnaire id is read from the table state key
 * tb_questionnaire_field into _questionnaireId, either by InitState or, for a saved filter, by
 * InitStateForEdit. That id must be set before CreateColumns, which loads the questionnaire into
 * _questionare and adds a QuestionN column for each question. CustomFilter narrows tasks to those
 * with answers in that questionnaire. ConvertQueryToResult projects each task into
 * QuestionnaireTaskReportDetails, and RowAdded then copies each question's mark into its column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Mvc.Controllers;

/// <summary>
/// Информация о заявке
/// </summary>
public class QuestionnaireTaskReportDetails
{
	public int Id { get; set; }

	public string Name { get; set; }

	public string Creator { get; set; }

	public string Executors { get; set; }

	public DateTime? Closed { get; set; }

	/// <summary>
	/// Holds every questionnaire answer linked to the task, whichever questionnaire it belongs to;
	/// RowAdded selects per question by QuestionId.
	/// </summary>
	public IEnumerable<QuestionnaireAnswer> Answer { get; set; }
}

/// <summary>
/// Контроллер для работы с отчетами на основе опросников
/// </summary>
[AllowedRole("viewreports")]
public class QuestionnaireTaskReportController : ReportBaseController<AlraNixDataContext, Domain.Models.Task>
{
	/// <summary>
	/// Static, so each new controller instance reassigns the same logger field.
	/// </summary>
	private static NLog.Logger logger;

	/// <summary>
	/// Подключаемый отчётный модуль
	/// </summary>
	private readonly ICustomReportModule _reportModule;

	/// <summary>
	/// Выбранный опросник
	/// </summary>
	private int _questionnaireId;

	/// <summary>
	/// Опросник для колонок
	/// </summary>
	private Questionnaire _questionare;

	/// <summary>
	/// Fixes the XML column configuration at wwwroot/CustomReports/Questionnaire/xml/taskreport.xml
	/// and takes the filter template folder from the report module's FolderName.
	/// </summary>
	public QuestionnaireTaskReportController()
	{
		logger = NLog.LogManager.GetCurrentClassLogger();

		string dir = "CustomReports/Questionnaire";
		_reportModule = new TicketReportModule();

		ConfiguratorPath = $"wwwroot/" + $"{dir}/xml/taskreport.xml";

		FilterTemplatePath = $"~/views/CustomReports/{_reportModule.FolderName}/filter.haml";
	}

	protected override void CustomInit(AlraNixDataContext dc)
	{
		// The presence of the cookie is passed separately from its value, so a missing cookie is
		// distinguishable from an empty one, which both arrive as an empty string.
		string cookieValue = Request.Cookies["tb_taskfiltersetting"];

		// Задаем текущий режим отображения строк
		Domain.Models.Filter.SetCurrentSetting(dc, ViewData, cookieValue != null, cookieValue ?? string.Empty, Identity.Id, true);
	}

	/// <summary>
	/// Отображение списка отчётов
	/// </summary>
	public override void List()
	{
		// The module name lets the page scripts post back to this report.
		ViewData["ReportName"] = _reportModule.ReportName;
		ViewData["module"] = "questionnairetaskreport.ivp";

		BasePath = "~/views";

		// Если	 список запрошен из iframe
		if ((string.IsNullOrEmpty(LayoutPath)) && (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout"))))
		{
			// Iframe mode uses the generic table template without a layout, and skips the report
			// script registered in the other branch.
			LayoutPath = "none";
			TemplatePath = "~/views/_reports/table.haml";
		}
		else if (!ViewData.Contains("excel")) // В остальных случаях
		{
			// Only for the full page; an Excel export gets neither this script nor the list
			// template.
			RegisterFullPathScripts(new[]
			{
				$"CustomReports/{ _reportModule.FolderName}/js/questionnairereport.js"
			});

			TemplatePath = $"~/views/CustomReports/{_reportModule.FolderName}/list.haml";
		}

		RegisterScript("hiddenfilter.js");
		RegisterStylesheet("hiddenfilter.css");

		// Вызываем базовый метод, делаем выборку данных
		base.List();
	}

	protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
	{
		// Rows whose entity is not a QuestionnaireTaskReportDetails are left untouched.
		var taskDetails = entity as QuestionnaireTaskReportDetails;

		if (taskDetails == null)
		{
			return;
		}

		var table = dr.Table;

		// Relies on CreateColumns having already loaded _questionare for the current
		// _questionnaireId.
		foreach (var question in _questionare.QuestionnaireQuestions)
		{
			string questionColumnName = "Question" + question.Id;

			// Если в таблице есть эта колонка
			if (table.Columns.Contains(questionColumnName))
			{
				// The mark starts at 0, so an unanswered question and a mark of 0 or below both
				// end up as an empty cell. For example, Mark 4 writes 4, Mark 0 writes null, and a
				// missing answer writes null.
				int? mark = 0;

				var answer = taskDetails.Answer.FirstOrDefault(x => x.QuestionId == question.Id);

				if (answer != null)
				{
					mark = answer.Mark;
				}

				// Выводим значение колонки
				dr[questionColumnName] = mark > 0 ? mark : null;
			}
		}
	}

	protected override void InitState(string[] excludeList = null)
	{
		// The questionnaire id is parsed after the base state is loaded. An absent or non-numeric
		// value gives 0.
		base.InitState();

		int.TryParse(State["tb_questionnaire_field"], out int parsedValue);
		_questionnaireId = parsedValue;
	}

	/// <summary>
	/// Загрузка опросников
	/// </summary>
	public void LoadQuestionnaire()
	{
		// This renders the questionnaire picker as a fragment without a layout. The table state is
		// initialised first so the current selection can be preselected in the picker.
		using (var dc = new AlraNixDataContext())
		{
			// Для выбора опросника необходимо состояние таблицы, так как оно будет очищаться
			InitState();

			LayoutPath = "none";

			TemplatePath = $"~/views/CustomReports/{_reportModule.FolderName}/questionnaire.haml";

			var questionnaires = dc.Questionnaires.ToList();

			ViewData["questionnaire"] = questionnaires;
			ViewData["selectedQuestionnaire"] = State["tb_questionnaire_field"];

			RenderView();
		}
	}

	public void LoadEditQuestionnaire()
	{
		using (var dc = new AlraNixDataContext())
		{
			InitStateForEdit(dc);

			LayoutPath = "none";

			TemplatePath = $"~/views/CustomReports/{_reportModule.FolderName}/questionnaire.haml";

			var questionnaires = dc.Questionnaires.ToList();

			ViewData["questionnaire"] = questionnaires;
			ViewData["selectedQuestionnaire"] = State["tb_questionnaire_field"];

			RenderView();
		}
	}

	public void InitStateForEdit(AlraNixDataContext dc)
	{
		// A missing or non-numeric stateid parses to 0.
		string stateIdValue = RequestHelper.QueryForm(Request, "stateid");
		int.TryParse(stateIdValue, out int stateId);

		// The saved filter is accepted only if it is shared (UserId null) or owned by the current
		// user. Otherwise filterStateData is null and an empty state is used.
		var filterStateData = dc.Set<Domain.Models.Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
		var filterData = filterStateData?.SerializeFilter;

		if (filterData == null)
		{
			filterData = string.Empty;
		}

		// This stays null when FilterIndependentKeys is null, and in that case null is passed on
		// to the table state service.
		string[] filterIndependentKeys = FilterIndependentKeys?
			.Select(x => x.Trim()).ToArray();

		TableState = _tableStateService.GetConfiguredTableState(ConfiguratorPath,
			Name, ActionKey, filterIndependentKeys);

		// The deserialized saved state replaces the configured state wholesale, and the saved
		// filter id is kept as StateId.
		var stateData = StateHelper.DeserializeState(filterData);

		TableState.State = stateData;
		TableState.StateId = stateId;

		// Пытаемся получить опросник
		int.TryParse(State["tb_questionnaire_field"], out int parsedValue);
		// This runs after the saved state is installed, so the questionnaire comes from the saved
		// filter rather than the current request.
		_questionnaireId = parsedValue;
	}

	/// <summary>
	/// Редактирования выводимых колонок и параметров таблицы
	/// </summary>
	public override void EditColumns()
	{
		using (var dc = new AlraNixDataContext())
		{
			if (string.IsNullOrEmpty(TemplatePath))
			{
				TemplatePath = ColumnsTemplatePath;
			}

			LayoutPath = "none";

			// The order matters: InitStateForEdit sets _questionnaireId, which CreateColumns needs
			// to add the question columns.
			InitStateForEdit(dc);
			CreateColumns(dc);
			InitColumns();

			int page = 1;
			int pageSize = 50;
			int count = 0;

			// Defaults are page 1, size 50 and count 0. Note that TryParse overwrites the default
			// on failure, so a stored tb_page of "abc" yields page 0.
			if (!string.IsNullOrEmpty(TableState.State["tb_page"]))
			{
				int.TryParse(TableState.State["tb_page"], out page);
			}

			if (!string.IsNullOrEmpty(TableState.State["tb_pagesize"]))
			{
				int.TryParse(TableState.State["tb_pagesize"], out pageSize);
			}

			if (!string.IsNullOrEmpty(TableState.State["count"]))
			{
				int.TryParse(TableState.State["count"], out count);
			}

			TableState.Page = page;
			TableState.PageSize = pageSize;
			TableState.Count = count;

			InitPaging();

			RenderView();
		}
	}

	/// <summary>
	/// Задает фильтры на основе выбранного опросника
	/// </summary>
	/// <param name="dc">Контекст БД</param>
	/// <param name="query">Запрос</param>
	/// <returns>Запрос</returns>
	protected override IQueryable<Domain.Models.Task> CustomFilter(
		AlraNixDataContext dc, IQueryable<Domain.Models.Task> query)
	{
		// Tasks are returned only after a filter apply, a column change or a reset. Otherwise the
		// final line yields an empty result, so the report starts blank.
		if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged") ||
		    !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "reset")))
		{
			int.TryParse(RequestHelper.QueryForm(Request, "tb_mark"), out int mark);
			int.TryParse(RequestHelper.QueryForm(Request, "tb_questionid"), out int questionId);
			// An unparseable field becomes 0. That disables the question and task filters below,
			// but a mark of 0 is still compared when a question is chosen.
			int.TryParse(RequestHelper.QueryForm(Request, "tb_taskid"), out int taskId);

			// Равен ли выбранный опросник тому, который равен у заявки
			query = dc.Tasks
				.Where(x => x.TaskQuestionnaireAnswers
					.Any(q => q.QuestionnaireAnswer.QuestionnaireQuestion
						.Questionnaire.Id == _questionnaireId));

			// Фильтруем по выбранной оценки
			if (questionId > 0)
			{
				// The mark and the question must match on the same answer row. For example,
				// question 7 with mark 5 keeps only tasks that gave mark 5 to question 7.
				query = query.Where(x => x.TaskQuestionnaireAnswers
					.Any(q => q.QuestionnaireAnswer.Mark == mark &&
					          q.QuestionnaireAnswer.QuestionnaireQuestion.Id == questionId));
			}

			if (taskId > 0)
			{
				query = query.Where(q => q.Id == taskId);
			}

			// A reset marks the filter as applied, so the flag is visible to whatever runs after
			// this filter.
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "reset")))
			{
				ViewData["FilterApplied"] = true;
			}

			return query;
		}

		// Where(false) keeps the query type while guaranteeing zero rows.
		return query.Where(q => false);
	}

	/// <summary>
	/// Задание колонок выводов
	/// </summary>
	/// <param name="dc">Контекст БД</param>
	protected override void CreateColumns(AlraNixDataContext dc)
	{
		base.CreateColumns(dc);

		// Пытаемся получить выбранный опросник
		_questionare = dc.Questionnaires.FirstOrDefault(x => x.Id == _questionnaireId);

		// With no matching questionnaire (for example id 0 from missing state), only the base
		// columns from the configuration remain.
		if (_questionare == null)
		{
			return;
		}

		foreach (var question in _questionare.QuestionnaireQuestions)
		{
			// The column id Question{Id} must match the name RowAdded looks up. Sorting is
			// disabled because SortAlias is null.
			Columns.Add(new Column
			{
				Id = $"Question{question.Id}",
				Title = question.Question,
				ShortTitle = question.Question,
				SortAlias = null,
				Width = 20,
				CountTotal = false,
				Format = "",
				CssClass = "numeric",
				ExcelDataType = "id",
				ExcelWidth = 120
			});
		}
	}

	/// <summary>
	/// Задание условий фильтра
	/// </summary>
	/// <param name="dc">Контекст БД</param>
	/// <param name="render">Выполнять сразу выборку данных для фильтра</param>
	protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
	{
		// A new filter is built on every call, so conditions never accumulate across requests.
		Filter = new Filter<Domain.Models.Task>();

		var shortTimeZone = Identity.GetTimeZoneInfo();

		// Статус
		Filter.Conditions.Add(new SelectFilterCondition<Domain.Models.Task>(
			"statusid", ResourceHelper.GeneralResource("Reports.Status"),
			dc.Status.OrderBy(s => s.SortOrder)));

		// Тип заявки
		var taskTypes = dc.TaskTypes.OrderBy(tt => tt.SortOrder);

		// The type selector appears only when there are at least two task types. With a single
		// type it would not narrow anything.
		if (taskTypes.Count() > 1)
		{
			Filter.Conditions.Add(new SelectFilterCondition<Domain.Models.Task>(
				"typeid", ResourceHelper.GeneralResource("Reports.Type"), taskTypes));
		}

		// Приоритет
		Filter.Conditions.Add(new SelectFilterCondition<Domain.Models.Task>(
			"priorityid", ResourceHelper.GeneralResource("Reports.Priority"),
			dc.Priorities.OrderBy(p => p.SortOrder)));

		// Плановое время
		Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Task>(
			"deadline", ResourceHelper.GeneralResource("Reports.Deadline"), shortTimeZone, true));

		// Номер
		Filter.Conditions.Add(new NumericFilterCondition<Domain.Models.Task>(
			"id", ResourceHelper.GeneralResource("Reports.Number")));

		// Название
		Filter.Conditions.Add(new StringFilterCondition<Domain.Models.Task>(
			"name", ResourceHelper.GeneralResource("Reports.Named")));

		// Описание
		Filter.Conditions.Add(new StringFilterCondition<Domain.Models.Task>(
			"description", ResourceHelper.GeneralResource("Reports.Description")));

		// Категория
		IQueryable<Category> taskCategories = null;
		// Categories are queried only when the filter is being rendered. Otherwise the condition
		// gets null.
		if (render)
		{
			taskCategories = dc.Categories.AsQueryable();
		}
		// Executors and observers below are matched through the TaskExecutors and TaskParticipants
		// link tables by UserId and TaskId, while the applicant is matched directly on creatorid.
		Filter.Conditions.Add(new TaskCategoryFilterCondition(
			"CategoryId", ResourceHelper.GeneralResource("Reports.Categories"), taskCategories));

		// Исполнитель
		Filter.Conditions.Add(new UserRelationFilterCondition<Domain.Models.Task, User>(
			"TaskExecutors", "UserId",
			"TaskId", ResourceHelper.GeneralResource("Reports.Performers"),
			dc.Users.OrderBy(u => u.Name), Identity.Id,
			service: "service.ivp/findexecutors/0",
			redirectUrl: "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid="));

		// Группа исполнителей
		Filter.Conditions.Add(new SelectFilterCondition<Domain.Models.Task>(
			"executorgroupid", ResourceHelper.GeneralResource("Task.ExecutorGroup"),
			dc.ExecutorGroups.OrderByDescending(s => s.Name)));

		// Наблюдатель
		Filter.Conditions.Add(new UserRelationFilterCondition<Domain.Models.Task, User>(
			"TaskParticipants", "UserId",
			"TaskId", ResourceHelper.GeneralResource("Reports.Observers"),
			dc.Users.OrderBy(u => u.Name), Identity.Id,
			service: "service.ivp/findparticipants/0",
			redirectUrl: "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid="));

		// Заявитель
		Filter.Conditions.Add(new UserSelectFilterCondition<Domain.Models.Task, User>(
			"creatorid", ResourceHelper.GeneralResource("Reports.Applicant"),
			dc.Users.OrderBy(u => u.Name), Identity.Id,
			service: "service.ivp/findparticipants/0",
			redirectUrl: "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid="));

		// Выполнение
		Filter.Conditions.Add(new NumericFilterCondition<Domain.Models.Task>(
			"CompletionStatus", ResourceHelper.GeneralResource("Reports.Completed")));

		// Часов
		Filter.Conditions.Add(new NumericFilterCondition<Domain.Models.Task>(
			"hours", ResourceHelper.GeneralResource("Reports.Hours")));

		// Стоимость
		Filter.Conditions.Add(new NumericFilterCondition<Domain.Models.Task>(
			"price", ResourceHelper.GeneralResource("Reports.Price")));

		// Есть файл
		Filter.Conditions.Add(new ExistsFilterCondition<Domain.Models.Task>(
			"TaskFiles", "TaskId", ResourceHelper.GeneralResource("Reports.Attachments")));

		// Создана
		Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Task>(
			"created", ResourceHelper.GeneralResource("Reports.DateCreated"), shortTimeZone));

		// Изменена
		Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Task>(
			"changed", ResourceHelper.GeneralResource("Reports.DateChanged"),
			shortTimeZone, true));

		// Завершена
		Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Task>(
			"closed", ResourceHelper.GeneralResource("Reports.DateClosed"),
			shortTimeZone, true));

		// Дата смены состояния
		Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Task>(
			"LastStatusChangedDate", ResourceHelper.GeneralResource("Task.LastStatusChangedDate"), shortTimeZone, true));

		// Дата затрат
		Filter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate",
			ResourceHelper.GeneralResource("Reports.DateLabor")));

		// Просроченное время на реакцию
		Filter.Conditions.Add(new BoolFilterCondition<Domain.Models.Task>(
			"ReactionOverdue", ResourceHelper.GeneralResource("Reports.TimeExpired")));

		// Просроченное время на решение
		Filter.Conditions.Add(new BoolFilterCondition<Domain.Models.Task>(
			"ResolutionOverdue", ResourceHelper.GeneralResource("Reports.DeadlineExpired")));

		// Дополнительных фильтров
		Filter.Conditions.Add(new ManualFilterCondition<Domain.Models.Task>(
			"manual", ResourceHelper.GeneralResource("Task.More"), ""));
	}

	protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Domain.Models.Task> query)
	{
		// Closed is shifted into the current user's time zone. Answer carries all linked
		// questionnaire answers, which RowAdded later spreads into the per-question columns.
		return query.Select(x =>
			new QuestionnaireTaskReportDetails
			{
				Id = x.Id,
				Closed = FormatHelper.ConvertToTimeZone(x.Closed, Identity.TimeZoneId),
				Creator = x.Creator.Name,
				Executors = x.Executors,
				Name = x.Name,
				Answer = x.TaskQuestionnaireAnswers.Select(q => q.QuestionnaireAnswer)
			});
	}
}
