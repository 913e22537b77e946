using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Task list: visibility, search, sorting, rows, hint card, tree, coordination dialog.
	/// </summary>
	public partial class TaskService
	{
		/// <summary>Service id → role id of the user, filled by SetServicesRoles.</summary>
		private Dictionary<int, int> _servicesRoles = new Dictionary<int, int>();

		public void SetServicesRoles(AlraNixDataContext dc, IAlraNixIdentity identity, int serviceId = 0, bool archive = false)
		{
			_servicesRoles = dc.ServiceUserSimplyViews
				.Where(su => su.UserId == identity.Id && !su.IsDeleted && (archive || !su.ServiceIsArchive) && (serviceId == 0 || su.ServiceId == serviceId))
				.Select(su => new { su.ServiceId, su.RoleId }).ToList()
				.GroupBy(x => x.ServiceId).ToDictionary(g => g.Key, g => g.First().RoleId);
		}

		public Dictionary<int, int> GetServicesRoles() => _servicesRoles;

		/// <summary>
		/// Tasks the user may see: those he is linked to, the tasks of services where his role is an executor one,
		/// and the mass incidents of his services.
		/// </summary>
		public IQueryable<Task> FilterTasksByUser(AlraNixDataContext dc, IQueryable<Task> query, IAlraNixIdentity identity, int serviceId = 0, bool archive = false,
			TableState tableState = null, int taskIssuanceOfSearch = 100)
		{
			SetServicesRoles(dc, identity, serviceId, archive);
			var userId = identity.Id;
			var executorServices = dc.ServiceUserSimplyViews.Where(su => su.UserId == userId && !su.IsDeleted && su.Role.TypeId == (int)Role.Types.Executor).Select(su => su.ServiceId);
			var myServices = dc.ServiceUserSimplyViews.Where(su => su.UserId == userId && !su.IsDeleted).Select(su => su.ServiceId);
			query = query.Where(t => dc.vw_TaskUsers.Any(tu => tu.TaskId == t.Id && tu.UserId == userId)
				|| executorServices.Contains(t.ServiceId)
				|| t.MassIncidents && myServices.Contains(t.ServiceId));
			if (serviceId > 0)
			{
				var path = dc.Services.Where(s => s.Id == serviceId).Select(s => s.Path).FirstOrDefault() ?? string.Empty;
				query = query.Where(t => t.ServiceId == serviceId || t.Service.Path.StartsWith(path));
			}
			if (!string.IsNullOrWhiteSpace(tableState?.SearchString))
				query = Search(dc, query, tableState.SearchString, taskIssuanceOfSearch, identity, tableState.IsLikeSearch);
			return query;
		}

		public IQueryable<Task> Search(AlraNixDataContext dc, IQueryable<Task> query, string searchWords, int taskIssuanceOfSearch, IAlraNixIdentity identity, bool isLikeSearch = false)
		{
			if (string.IsNullOrWhiteSpace(searchWords)) return query;
			searchWords = searchWords.Trim().TrimStart('#');
			if (int.TryParse(searchWords, out var id)) return query.Where(t => t.Id == id);
			if (isLikeSearch) return query.LikeSearchQuery(searchWords);
			var isNotClient = dc.ServiceUserSimplyViews.Any(su => su.UserId == identity.Id && su.Role.TypeId == (int)Role.Types.Executor);
			var found = dc.Tasks.FullTextSearchQuery(dc, searchWords, isNotClient).Select(t => t.Id).Take(taskIssuanceOfSearch > 0 ? taskIssuanceOfSearch : 100);
			return query.Where(t => found.Contains(t.Id));
		}

		private static readonly Dictionary<string, string> SortColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "PriorityName", "Priority.SortOrder" }, { "StatusName", "Status.SortOrder" }, { "ServiceName", "Service.FullName" }, { "ServiceNamePath", "Service.BreadCrumbs" },
			{ "CreatorName", "Creator.Name" }, { "EditorName", "Editor.Name" }, { "IssuerName", "Issuer.Name" }, { "TypeName", "TaskType.SortOrder" },
			{ "ExecutorGroup", "ExecutorGroup.Name" }, { "CacheExecutors", "Executors" }, { "EvaluationName", "Evaluation.Number" }, { "CreatorDepartment", "Creator.Company.FullName" },
			{ "CategoriesCache", "Categories" }, { "AssetsCache", "Assets" }, { "ResolutionDate", "Deadline" }
		};

		/// <summary>Orders by "Column dir, Column dir"; a task type field column, by its SortAlias (field{id}, mergedfield{title}), orders
		/// by the field's value; unknown columns are skipped, by default newest first.</summary>
		public IQueryable<Task> Sorting(AlraNixDataContext dc, IQueryable<Task> query, string order, IAlraNixIdentity identity, TaskCustomColumn[] columns = null)
		{
			var props = typeof(Task).GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string))
				.ToDictionary(p => p.Name, p => p.Name, StringComparer.OrdinalIgnoreCase);
			var terms = new List<string>();
			var keys = new List<object>();
			foreach (var term in (order ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
			{
				var parts = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				var desc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
				if (SortColumns.TryGetValue(parts[0], out var path) || props.TryGetValue(parts[0], out path))
					terms.Add(path + (desc ? " descending" : ""));
				else if (columns?.FirstOrDefault(c => parts[0].Equals(c.SortAlias, StringComparison.OrdinalIgnoreCase)) is TaskCustomColumn column)
				{
					// The field's key is given to the ordering as a lambda it invokes on the task: @N(it).
					keys.Add(FieldSortKey(dc, column, identity.Language));
					terms.Add("@" + (keys.Count - 1) + "(it)" + (desc ? " descending" : ""));
				}
			}
			if (terms.Count == 0) return query.OrderByDescending(t => t.Id);
			return query.OrderBy(string.Join(", ", terms) + ", Id descending", keys.ToArray());
		}

		/// <summary>The task type fields of a column: its own field, or those of each type a merged column stands for.</summary>
		private static List<(int TypeId, int FieldId, FieldType FieldType)> ColumnFields(TaskCustomColumn column) =>
			(column.MergedFields.Count > 0 ? column.MergedFields : new Dictionary<int, Dictionary<int, FieldType>> { [column.TaskTypeId] = new Dictionary<int, FieldType> { [column.TaskTypeFieldId] = column.FieldType } })
				.SelectMany(t => t.Value.Select(f => (t.Key, f.Key, f.Value))).ToList();

		/// <summary>A field column's sort key: the date of Date fields, the number of Numeric fields, else the text (a list item's name);
		/// each task takes the field of its type.</summary>
		private static LambdaExpression FieldSortKey(AlraNixDataContext dc, TaskCustomColumn column, string lang)
		{
			var fields = ColumnFields(column);
			if (fields.All(f => f.FieldType == FieldType.Date))
				return FieldSortKey<DateTime?>(fields, (t, type, field) => t.TypeId == type ? dc.uf_GetDateTaskAttribute(t.Id, field) : null);
			if (fields.All(f => f.FieldType == FieldType.Numeric))
				return FieldSortKey<float?>(fields, (t, type, field) => t.TypeId == type ? dc.uf_GetNumericTaskAttribute(t.Id, field) : null);
			return FieldSortKey<string>(fields, (t, type, field) => dc.uf_GetTaskAttribute(t.Id, t.TypeId, type, field, lang));
		}

		/// <summary>The first value of the fields that the task has (null for the fields of other types).</summary>
		private static Expression<Func<Task, T>> FieldSortKey<T>(List<(int TypeId, int FieldId, FieldType FieldType)> fields, Expression<Func<Task, int, int, T>> value)
		{
			var task = Expression.Parameter(typeof(Task), "t");
			var body = fields.Select(f => (Expression)Expression.Invoke(value, task, Expression.Constant(f.TypeId), Expression.Constant(f.FieldId))).Aggregate(Expression.Coalesce);
			return Expression.Lambda<Func<Task, T>>(body, task).Expand();
		}

		/// <summary>A field's value as the list shows it: a date in a culture-free form, a flag as True/False, a list item by its name.</summary>
		internal static string FieldValue(TaskFieldValues value, FieldType type)
		{
			if (value == null) return null;
			switch (type)
			{
				case FieldType.Date: return value.DateValue?.ToString("s", System.Globalization.CultureInfo.InvariantCulture) ?? value.Value;
				case FieldType.Bool: return value.BitValue?.ToString() ?? value.Value;
				case FieldType.Numeric: return value.NumericValue?.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) ?? value.Value;
				case FieldType.Select: return value.TaskTypeComboBox?.Name ?? value.Value;
				default: return value.Value;
			}
		}

		public async Task<List<TaskDetails>> ConvertTasksToTaskDetailsAsync(AlraNixDataContext dc, IQueryable<Task> taskQuery, IEnumerable<string> columns,
			TaskCustomColumn[] customColumns, int serviceId, string userTimeZoneId, bool excel, IAlraNixIdentity identity)
		{
			var wanted = new HashSet<string>(columns ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
			{
				"Id", "StatusId", "PriorityId", "ServiceId", "TypeId", "ParentId", "Created", "Deadline", "ResolutionTimeLeft", "StatusIsFinal", "StatusIsPaused",
				"ResolutionOverdue", "ReactionOverdue", "Files", "AdditionalFiles", "CreatorId", "EditorId"
			};
			var bindings = TaskDetails.TaskToTaskDetailsBindings.Where(b => wanted.Contains(b.Key)).Select(b => b.Value).ToList();
			var parameter = (ParameterExpression)((InvocationExpression)((MemberAssignment)TaskDetails.TaskToTaskDetailsBindings["Id"]).Expression).Arguments[0];
			if (customColumns != null && customColumns.Length > 0)
				bindings.Add(Expression.Bind(typeof(TaskDetails).GetProperty(nameof(TaskDetails.Data)), Expression.Property(parameter, nameof(Task.DataMapped))));
			var selector = Expression.Lambda<Func<Task, TaskDetails>>(Expression.MemberInit(Expression.New(typeof(TaskDetails)), bindings), parameter).Expand();
			var rows = await taskQuery.Select(selector).ToListAsync();
			if (rows.Count == 0) return rows;
			var ids = rows.Select(r => r.Id).ToList();
			var visited = dc.VisitedTasks.Where(v => v.UserId == identity.Id && ids.Contains(v.TaskId)).Select(v => new { v.TaskId, v.NewComments }).ToList();
			// The task type field columns' values, for TaskTableService.GenerateExtendedFields: the actual TaskFieldValues row, else the Data.
			var fields = (customColumns ?? new TaskCustomColumn[0]).SelectMany(c => ColumnFields(c).Select(f => (c.Id, f.TypeId, f.FieldId, f.FieldType))).ToList();
			var fieldIds = fields.Select(f => f.FieldId).ToList();
			var values = fields.Count == 0 ? null : dc.TaskFieldValues.Include(v => v.TaskTypeComboBox)
				.Where(v => ids.Contains(v.TaskId) && fieldIds.Contains(v.FieldId) && !v.IsDeleted).ToList().ToLookup(v => v.TaskId);
			var executors = wanted.Contains("Executors") || wanted.Contains("NoExecutors") || wanted.Contains("CacheExecutors")
				? dc.TaskExecutors.Where(e => ids.Contains(e.TaskId)).Select(e => new { e.TaskId, e.UserId, e.User.Name }).ToList().ToLookup(e => e.TaskId)
				: null;
			foreach (var r in rows)
			{
				var v = visited.FirstOrDefault(x => x.TaskId == r.Id);
				r.Visited = v != null && !v.NewComments;
				if (executors != null)
				{
					// As uf_GetTaskExecutors gives them: <r><u Id=".." Name=".."/></r>, which the list's executor links read; empty when none.
					r.Executors = !executors[r.Id].Any() ? string.Empty : new XElement("r", executors[r.Id].OrderBy(e => e.Name).Select(e => new XElement("u", new XAttribute("Id", e.UserId), new XAttribute("Name", e.Name)))).ToString();
					r.NoExecutors = !executors[r.Id].Any();
				}
				if (values != null)
					r.TaskTypeFields = fields.Where(f => f.TypeId == r.TypeId).Select(f => new TaskDetailsTypeField
					{
						ColumnId = f.Id, FieldId = f.FieldId, FieldType = f.FieldType, Value = FieldValue(values[r.Id].FirstOrDefault(v => v.FieldId == f.FieldId), f.FieldType) ?? r.GetAttribute(f.FieldId)
					}).ToArray();
				r.HasAttachment = !string.IsNullOrEmpty(r.Files);
				r.HoursMinutes = r.Hours.HasValue ? r.Hours.HoursToHoursMinutes() : null;
				r.RowClass = r.StatusIsFinal ? "closed" : r.ResolutionOverdue == true ? "overdue" : r.Visited ? string.Empty : "unread";
				if (r.StatusIsPaused && r.ResolutionTimeLeft.HasValue) r.LeftOrDead = r.ResolutionTimeLeft.GetDateTimeString();
				if (!string.IsNullOrEmpty(userTimeZoneId))
				{
					r.Created = r.Created.ConvertToTimeZone(userTimeZoneId);
					r.Changed = r.Changed.ConvertToTimeZone(userTimeZoneId);
					r.Closed = r.Closed.ConvertToTimeZone(userTimeZoneId);
					r.Deadline = r.Deadline.ConvertToTimeZone(userTimeZoneId);
					r.ReactionDate = r.ReactionDate.ConvertToTimeZone(userTimeZoneId);
					r.ReactionDateFact = r.ReactionDateFact.ConvertToTimeZone(userTimeZoneId);
					r.ResolutionDateFact = r.ResolutionDateFact.ConvertToTimeZone(userTimeZoneId);
					r.LastStatusChangedDate = r.LastStatusChangedDate.ConvertToTimeZone(userTimeZoneId);
				}
			}
			return rows;
		}

		public Task<List<TaskDetails>> TaskDetailsForExcel(AlraNixDataContext dc, IQueryable<Task> taskQuery, TableState tableState, int serviceId, string userTimeZoneId,
			IAlraNixIdentity identity, Dictionary<int, string> users, List<int> taskIds)
		{
			var columns = (tableState?.VisibleColumns ?? new Common.Table.Column[0]).ToList();
			var names = columns.Select(c => c.Id).Concat(columns.Where(c => c.Relations != null).SelectMany(c => c.Relations)).ToList();
			names.AddRange(new[] { "Executors", "StatusName", "PriorityName", "ServiceName", "CreatorName", "TypeName" });
			return ConvertTasksToTaskDetailsAsync(dc, taskIds != null ? taskQuery.Where(t => taskIds.Contains(t.Id)) : taskQuery, names,
				columns.OfType<TaskCustomColumn>().ToArray(), serviceId, userTimeZoneId, true, identity);
		}

		public ITaskViewModel GetTaskHintView(int taskId, bool withoutmark, AlraNixDataContext dc, IAlraNixIdentity identity) =>
			GetTaskHintView(taskId, withoutmark, dc, identity, new Dictionary<string, object>());

		/// <summary>The hover card of a task; "LastCommentsCount" in extendSettings limits the comments shown (10 by default).</summary>
		public ITaskViewModel GetTaskHintView(int taskId, bool withoutmark, AlraNixDataContext dc, IAlraNixIdentity identity, Dictionary<string, object> extendSettings)
		{
			var task = dc.Tasks.Find(taskId);
			if (task == null || !task.CanView(dc, identity)) return null;
			var count = extendSettings != null && extendSettings.TryGetValue("LastCommentsCount", out var c) ? Convert.ToInt32(c) : 10;
			var vm = new TaskViewModel();
			FillTaskViewModel(dc, vm, task, identity);
			vm.TaskLifetimeView = new TaskLifetimeShortView
			{
				TimeZoneId = identity.TimeZoneId,
				TaskLifetimes = GetLifetimeViews(dc, taskId, identity, true).Where(l => !string.IsNullOrEmpty(l.Comments)).Take(count).ToList()
			};
			if (!withoutmark) TaskHelper.MarkAsRead(taskId, dc, identity);
			return vm;
		}

		public List<TaskTreeView> GetTaskTreeView(int taskId, bool isParentMode, AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var task = dc.Tasks.Find(taskId);
			if (task == null) return new List<TaskTreeView>();
			var rootId = isParentMode ? (task.RootId > 0 ? task.RootId : taskId) : taskId;
			var all = new List<TaskTreeView>();
			var level = new List<int> { rootId };
			var visible = FilterTasksByUser(dc, dc.Tasks, identity).Select(t => t.Id);
			for (var depth = 0; level.Count > 0 && depth < 50; depth++)
			{
				var items = dc.Tasks.Where(t => depth == 0 ? level.Contains(t.Id) : t.ParentId.HasValue && level.Contains(t.ParentId.Value))
					.Select(t => new TaskTreeView
					{
						Id = t.Id, Name = t.Name, ParentId = t.ParentId, Path = t.Path, StatusImage16 = t.Status.Image16, StatusNameXml = t.Status.NameXml,
						ReadOnly = !visible.Contains(t.Id)
					}).ToList();
				items.ForEach(i => { i.Level = depth; i.IsSelected = i.Id == taskId; i.Childs = new List<TaskTreeView>(); });
				all.AddRange(items);
				level = items.Select(i => i.Id).ToList();
			}
			foreach (var i in all) i.Childs = all.Where(x => x.ParentId == i.Id).ToList();
			return all.Where(i => i.Level == 0).ToList();
		}

		public WorkflowStatusMatrix[] GetWorkflowStatusMatrixesForCoordination(AlraNixDataContext dc, int statusId, int workflowId) =>
			dc.WorkflowStatusMatrixes.Include(m => m.ToStatus)
				.Where(m => m.WorkflowId == workflowId && (m.FromStatusId == statusId || m.FromStatusId == null) && m.ToStatus.IsConcurrence).ToArray();

		public AssignCoordinationDialogViewModel[] GetAssignCoordinationDialogViewModel(AlraNixDataContext dc, int taskId, int creatorId, int statusId, int workflowId,
			int serviceId, IAlraNixPrincipal principal, WorkflowStatusMatrix[] wfMatrix)
		{
			wfMatrix ??= GetWorkflowStatusMatrixesForCoordination(dc, statusId, workflowId);
			var task = taskId > 0 ? dc.Tasks.Find(taskId) : new Task { ServiceId = serviceId, CreatorId = creatorId, StatusId = statusId };
			task.Creator ??= dc.Users.Find(creatorId);
			var user = dc.Users.Find(((IAlraNixIdentity)principal.Identity).Id);
			return wfMatrix.GroupBy(m => m.ToStatusId).Select(g =>
			{
				var status = g.First().ToStatus ?? dc.Status.Find(g.Key);
				var coordinators = GetPossibleCoordinators(dc, task, user, statusId, workflowId).OrderBy(u => u.Name).ToList();
				var vm = new AssignCoordinationDialogViewModel
				{
					StatusId = status.Id,
					StatusName = status.Name,
					PossibleCoordinators = coordinators.Select(u => (UserView)u).ToList(),
					ConcurrenceType = g.Select(m => m.ConcurrenceType).FirstOrDefault(t => t.HasValue) ?? 0,
					CanEditCoordinators = g.Any(m => m.UserId == null && m.RoleId == null && m.FunctionalRoleClassName == null) || coordinators.Count == 0,
					IsConcurrenceOrderRequired = g.Any(m => m.ConcurrenceType > (int)ConcurrenceType.OneFromGroup)
				};
				foreach (var m in g.Where(m => m.RoleId.HasValue))
				{
					var roleName = (m.Role ?? dc.Roles.Find(m.RoleId.Value))?.Name ?? m.RoleId.ToString();
					vm.RoleUsers[roleName] = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == task.ServiceId && su.RoleId == m.RoleId && !su.IsDeleted).Select(su => su.UserId).Distinct().ToArray();
				}
				return vm;
			}).ToArray();
		}
	}
}
