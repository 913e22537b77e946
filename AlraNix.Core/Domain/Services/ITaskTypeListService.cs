/*
 * Covers listing, viewing, updating, copying, deleting and per-type settings for task types. Every
 * method except GetTaskTypeSubmitModel and CheckTaskTypeRequiredFields takes the caller's
 * AlraNixDataContext. GetViewModel and UpdateType both consume an ITaskTypeSubmitModel, which
 * GetTaskTypeSubmitModel builds from a TaskType.
 */
using System.Collections.Generic;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
	public interface ITaskTypeListService
	{
		List<TaskType> GetTaskTypeListModel(AlraNixDataContext dc, IAlraNixPrincipal identity);
		List<TaskType> GetTaskTypeFullListModel(AlraNixDataContext dc, IAlraNixPrincipal identity);
		int[] ShowDeletingDialog(AlraNixDataContext dc, int typeid);
		JsonMessage Delete(AlraNixDataContext dc, int id);

		/// <summary>
		/// error defaults to false, so a plain call asks for the view model without the error
		/// state.
		/// </summary>
		ITaskTypeViewModel GetViewModel(AlraNixDataContext dc, TaskType type, ITaskTypeSubmitModel model,
			IAlraNixPrincipal principal, bool error = false);

		UpdateTaskTypeResult UpdateType(AlraNixDataContext dc, TaskType taskType, ITaskTypeSubmitModel submitModel,
			IAlraNixPrincipal principal);

		ITaskTypeSubmitModel GetTaskTypeSubmitModel(TaskType task);
		void ChangeTypeSettingValue(AlraNixDataContext dc, int typeid, string settingKey, string settingValue, IAlraNixIdentity identity);
		void SetTypeSettingsToDefault(AlraNixDataContext dc, int typeid, IAlraNixIdentity idenity);
		void SetAllTypeSettingsToDefault(AlraNixDataContext dc, IAlraNixIdentity identity);
		List<TaskTypeSettingsView> GetTypeSettingsListView(AlraNixDataContext dc, int id, IAlraNixIdentity identity);

		TaskTypeSettingsView GetTypeSettingView(AlraNixDataContext dc, int typeid, string settingKey,
			IAlraNixIdentity identity);
		TaskType CopyTaskType(AlraNixDataContext dc, TaskTypeCopyViewModel copyModel);
		/// <summary>
		/// checkMainFields and checkAddFields select which field groups are checked. excludeMainIds
		/// and excludeAddIds default to null.
		/// </summary>
		CheckTaskTypeRequiredFieldsResult CheckTaskTypeRequiredFields(int taskTypeId, bool checkMainFields, bool checkAddFields, IAlraNixIdentity identity, List<int> excludeMainIds = null, List<int> excludeAddIds = null);
	}
}
