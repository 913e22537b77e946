using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Services
{
	public partial class TaskService
	{
		/// <summary>The rights on the card's fields (GetTaskFileRights of the main-field permissions) and the service role's permission aliases, as the API reads them.</summary>
		private TaskRights GetTaskRights(TaskViewModel vm, bool create, int userId)
		{
			bool has(string p) => vm.Permissions.Contains(p);
			T field<T>(TaskMainFieldsEnum f) where T : TaskFieldRights, new()
			{
				var r = GetTaskFileRights(vm.TaskMainFieldsPermissions.FirstOrDefault(x => x.Field == f), create, !vm.ReadOnly, false);
				return new T { DisplayType = r.DisplayType, Required = r.Required, HasCustomName = r.HasCustomName, CustomName = r.CustomName, HasDefaultValue = r.HasDefaultValue, DefaultValue = r.DefaultValue };
			}
			TaskFieldRights f(TaskMainFieldsEnum e) => field<TaskFieldRights>(e);
			var executors = field<ExecutorsRights>(TaskMainFieldsEnum.Executors);
			executors.Add = has("assignotherexecutors"); executors.AssignSelfExecutor = has("assignselfexecutor"); executors.ReassignExecutors = has("assignotherexecutors");
			executors.Remove = (vm.ExecutorIds ?? new int[0]).ToDictionary(id => id, id => has("assignotherexecutors"));
			var observers = field<ObserversRights>(TaskMainFieldsEnum.Participants);
			observers.Add = observers.Remove = has("assignotherparticipants"); observers.AssignSelfObserver = has("assignselfparticipant");
			var group = field<ExecutorGroupRights>(TaskMainFieldsEnum.ExecutorGroups);
			group.Add = group.Remove = has("assignotherexecutors");
			var expenses = field<ExpensesRights>(TaskMainFieldsEnum.Expenses);
			expenses.Rate = has("editrate") ? FieldDisplayType.Edit : has("viewrate") ? FieldDisplayType.View : FieldDisplayType.None;
			expenses.EditOthersExpenses = has("editothersexpenses");
			expenses.CanEditExpense = (vm.TaskExpenses ?? new List<TaskExpenseView>()).ToDictionary(e => e.Id, e => expenses.EditOthersExpenses || e.UserId == userId);
			return new TaskRights
			{
				Name = f(TaskMainFieldsEnum.Name), Description = f(TaskMainFieldsEnum.Description), Status = f(TaskMainFieldsEnum.Status), Priority = f(TaskMainFieldsEnum.Priority),
				Deadline = f(TaskMainFieldsEnum.Deadline), Categories = f(TaskMainFieldsEnum.Categories), Files = f(TaskMainFieldsEnum.Files), ScreenShots = f(TaskMainFieldsEnum.Files),
				Assets = f(TaskMainFieldsEnum.Assets), Comment = f(TaskMainFieldsEnum.Comment), PrivateComment = f(TaskMainFieldsEnum.IsCommentHiddenForClient),
				TaskLifetime = f(TaskMainFieldsEnum.Lifetime), Creator = f(TaskMainFieldsEnum.Creator), SystemFields = f(TaskMainFieldsEnum.SystemFields),
				CompletionStatus = f(TaskMainFieldsEnum.Checkbox), Issuer = f(TaskMainFieldsEnum.Issuer), MassIncident = new TaskFieldRights(),
				Executors = executors, Observers = observers, ExecutorGroup = group, Expenses = expenses,
				Coordinators = new CoordinatorsRights { Add = has("assignotherexecutors"), Remove = has("assignotherexecutors") },
				ChangeService = !vm.ReadOnly, ViewHistory = true, CanBeExecutor = has("execute"),
				TaskTypeFields = (vm.TaskTypeFields ?? new List<TaskTypeField>()).ToDictionary(t => t.Id, t => new TaskFieldRights { DisplayType = GetTaskTypeFieldDisplay(t, vm.ServiceRole?.Id, create, !vm.ReadOnly), Required = t.IsRequired })
			};
		}

		/// <summary>A type field as the role's permission row (TaskTypeFieldPermission) gives it: without a row as the card; on creation editable with
		/// "Input on creation"; else hidden with "No access" (CanEdit null), read-only with "View", editable with "Edit".</summary>
		private static FieldDisplayType GetTaskTypeFieldDisplay(TaskTypeField field, int? roleId, bool create, bool canEdit)
		{
			var p = field.TaskTypeFieldPermissions.FirstOrDefault(x => x.RoleId == roleId);
			if (p == null || create && p.CanInput) return canEdit ? FieldDisplayType.Edit : FieldDisplayType.View;
			return p.CanEdit == null ? FieldDisplayType.None : p.CanEdit == true && canEdit && !create ? FieldDisplayType.Edit : FieldDisplayType.View;
		}
	}
}
