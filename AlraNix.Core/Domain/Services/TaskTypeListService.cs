/*
 * Manages task types: listing them, deleting one along with the rule links and complex-order
 * templates that point at it, building view and submit models through AutoMapper, saving edits
 * with an optional 16x16 icon upload, and copying a type with its settings, main fields, services
 * and additional fields. Settings work on two levels. Standard types read and write the global
 * TaskTypeSettings rows directly, while other types keep per-type TaskTypeSettingsValues rows that
 * are seeded from those globals. Most methods work on the caller's data context and call
 * SubmitChanges on it themselves; CheckTaskTypeRequiredFields opens its own context instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Ganss.Xss;
using AutoMapper;
using SixLabors.ImageSharp;
using AngleSharp.Html;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AlraNix.Domain.Helpers;
using LinqKit;


namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Stateless apart from the injected mapper, so one instance can serve many calls as long as
	/// each caller passes its own data context.
	/// </summary>
	public class TaskTypeListService : ITaskTypeListService
	{
		/// <summary>
		/// Used for the ITaskType-to-ITaskType maps that copy shared fields between entities, view
		/// models and submit models, and for the settings and complex-order template maps.
		/// </summary>
		AutoMapper.IMapper _mapper;

		public TaskTypeListService(AutoMapper.IMapper mapper)
		{
			_mapper = mapper;
		}        

		/// <summary>
		/// Returns the standard types whose ControllerName is null or empty, without sorting.
		/// </summary>
		public List<TaskType> GetTaskTypeListModel(AlraNixDataContext dc, IAlraNixPrincipal identity)
		{
			return dc.TaskTypes
				.Where(x => x.IsStandart && (x.ControllerName == null || x.ControllerName.Equals("")))
				.ToList();
		}

		public List<TaskType> GetTaskTypeFullListModel(AlraNixDataContext dc, IAlraNixPrincipal identity)
		{
			return dc.TaskTypes.OrderBy(x => x.SortOrder).ToList();
		}

		/// <summary>
		/// Builds a two-element array for the delete confirmation: index 0 is the type id and index
		/// 1 is how many tasks use it. For example, type 7 with 3 tasks gives {7, 3}.
		/// </summary>
		public int[] ShowDeletingDialog(AlraNixDataContext dc, int typeid)
		{
			int[] result = new int[2];

			int taskCount = dc.Tasks.Count(s => s.TypeId == typeid);

			result[0] = typeid;
			result[1] = taskCount;

			return result;
		}

		/// <summary>
		/// Failures come back as a JsonMessage instead of an exception. Both the guard checks below
		/// and any exception thrown while deleting end up wrapped in the returned message.
		/// </summary>
		public JsonMessage Delete(AlraNixDataContext dc, int id)
		{
			try
			{
				var type = dc.TaskTypes.FirstOrDefault(t => t.Id == id);

				if (type == null)
					return new JsonMessage(new ArgumentException(ResourceHelper.GeneralResource("TaskType.NotFound")));
				// Standard types and types flagged NotDeleted are never removed.
				if (type.IsStandart || type.NotDeleted)
					return new JsonMessage(new ArgumentException(ResourceHelper.GeneralResource("TaskType.CannotBeDeleted")));
				// Refuses when a history row records this type for a task whose current type is
				// different, meaning some task was once of this type and has since been moved to
				// another.
				if (dc.TaskHistories.Any(x => x.TypeId == type.Id && x.Task.TypeId != type.Id))
					return new JsonMessage(new ArgumentException(ResourceHelper.GeneralResource("TaskType.TaskTypeInTaskHistories")));


				// Each linked workflow rule gets DeleteRule with its current link count, read
				// before this type's links are removed on the next line, so the count still
				// includes them.
				foreach (var rule in dc.WorkflowRuleTaskTypes.Where(wrtt => wrtt.TaskTypeId == id).Select(wrtt => wrtt.WorkflowRule))
				{
					rule.DeleteRule(dc, rule.WorkflowRuleTaskTypes.Count);
					dc.WorkflowRuleTaskTypes.RemoveRange(rule.WorkflowRuleTaskTypes.Where(wrtt => wrtt.TaskTypeId == id));
				}

				// Same treatment as the workflow rules above, applied to service-level rules.
				foreach (var rule in dc.ServiceLevelRuleTaskTypes.Where(wrtt => wrtt.TaskTypeId == id).Select(wrtt => wrtt.ServiceLevelRule))
				{
					rule.DeleteRule(dc, rule.ServiceLevelRuleTaskTypes.Count);
					dc.ServiceLevelRuleTaskTypes.RemoveRange(rule.ServiceLevelRuleTaskTypes.Where(wrtt => wrtt.TaskTypeId == id));
				}

				// Both template collections of the type are cleared before the type row itself is
				// removed.
				dc.TaskTypeComplexOrderTemplate.RemoveRange(type.TaskTypeComplexOrderTemplate);
				dc.TaskTypeComplexOrderTemplate.RemoveRange(type.TaskTypeComplexOrderTemplatesAll);

				dc.TaskTypes.Remove(type);

				// A single SubmitChanges commits the rule, link, template and type removals
				// together.
				dc.SubmitChanges();

				return new JsonMessage { IsOk = true, Data = new { id } };
			}
			catch (Exception e)
			{
				return new JsonMessage(e);
			}
		}

		/// <summary>
		/// Throws when submitModel is null. The type's shared fields are mapped onto a fresh view
		/// model, then its settings and complex-order templates are attached.
		/// </summary>
		public ITaskTypeViewModel GetViewModel(AlraNixDataContext dc, TaskType type, ITaskTypeSubmitModel submitModel, IAlraNixPrincipal principal, bool error = false)
		{
			var taskType = new TaskTypeViewModel();

			if (submitModel == null)
				throw new ArgumentNullException(nameof(submitModel));

			IAlraNixIdentity identity = principal.Identity as IAlraNixIdentity;

			taskType = (TaskTypeViewModel)_mapper.Map<ITaskType, ITaskType>(type, taskType);

			// Standard types have no per-type values, so they show the global settings, ordered by
			// GroupId descending and then by SortOrder.
			if (type.IsStandart)
			{
				var settings = dc.TaskTypeSettings.Select(x => x)
				   .OrderByDescending(x => x.GroupId)
				   .ThenBy(x => x.SortOrder)
				   .ToArray();

				ITypeSettingsView[] vmSettings = settings;

				var result = _mapper.Map<ITypeSettingsView[], List<TaskTypeSettingsView>>(vmSettings);

				taskType.TypeSettings = result;
			}
			else
			{
				// Other types show their own values joined to each setting's definition, using the
				// same ordering. If the type has no value rows, TypeSettings is left as the mapper
				// set it.
				var typeSettings = dc.TaskTypeSettingsValues.Where(x => x.TypeId == type.Id)
					.OrderByDescending(x => x.TaskTypeSetting.GroupId)
				    .ThenBy(x => x.TaskTypeSetting.SortOrder);

				var settingsWithValue = typeSettings
					.Select(x => new { x.Id, x.IntValue, x.BitValue, x.Value, x.TaskTypeSetting })
					.ToList();

				var taskTypeSettings = new List<TaskTypeSettingsView>();

				if (settingsWithValue.Any())
				{
					taskTypeSettings.AddRange(settingsWithValue.Select(t => new TaskTypeSettingsView
					{
						Id = t.Id,
						Value = t.Value,
						IntValue = t.IntValue,
						BitValue = t.BitValue,
						BackGroundColor = t.TaskTypeSetting.BackGroundColor,
						Name = t.TaskTypeSetting.Name,
						Description = t.TaskTypeSetting.Description,
						FieldTypeId = t.TaskTypeSetting.FieldTypeId,
						Key = t.TaskTypeSetting.Key,
						SortOrder = t.TaskTypeSetting.SortOrder,
						GroupId = t.TaskTypeSetting.GroupId,
						CustomName = t.TaskTypeSetting.CustomName,
					}));

					taskType.TypeSettings = taskTypeSettings;
				}
			}

			// Only templates that have both a Service and a TaskType are mapped.
			taskType.TypeComplexOrder = _mapper.Map<List<TaskTypeComplexOrderViewModel>>(type.TaskTypeComplexOrderTemplate.Where(p => p.Service != null && p.TaskType != null));

            // The permission alias is lowercased before comparing, so it matches regardless of the
            // case it is stored in. The check is made for the caller's role.
            taskType.ComplexOrderCanEditExecutors = dc.RolePermissions.Any(x => x.RoleId == identity.RoleId && x.Permission.Alias.ToLower() == "assignotherexecutors");

            return taskType;
		}

		/// <summary>
		/// Applies a submitted form to a new entity (Id 0) or an existing one, handles the icon
		/// upload, seeds or reconciles related rows, stamps the editor and saves.
		/// </summary>
		public UpdateTaskTypeResult UpdateType(AlraNixDataContext dc, TaskType taskType, ITaskTypeSubmitModel submitModel, IAlraNixPrincipal principal)
		{
			if (taskType == null)
				throw new ArgumentNullException(ResourceHelper.GeneralResource("TaskType.NotFound"));

			if (submitModel == null)
				throw new ArgumentNullException(nameof(submitModel));

			HtmlSanitizer sanitizer = new HtmlSanitizer();

			// The sanitized name is written into NameXml as the text for the current language.
			// Other language entries in the existing XML are passed in alongside it.
			submitModel.NameXml = sanitizer.Sanitize(submitModel.Name).SetCurrentLanguageText(submitModel.NameXml);
			// The description is trimmed. A blank or whitespace description sets DescriptionXml to
			// null.
			submitModel.DescriptionXml = !string.IsNullOrWhiteSpace(submitModel.Description) 
				? submitModel.Description.Trim().SetCurrentLanguageText(submitModel.DescriptionXml)
				: null;

			var result = new UpdateTaskTypeResult();

			taskType = (TaskType)_mapper.Map<ITaskType, ITaskType>(submitModel, taskType);

			// Upload handling runs only when there is an HTTP context. A new type must arrive with
			// at least one file.
			if (AppServicesHelper.HttpContext_Current != null)
			{
				var request = AppServicesHelper.HttpContext_Current.Request;

				if (request.Form.Files.Count <= 0 && taskType.Id == 0)
					throw new ArgumentException(ResourceHelper.GeneralResource("Task.ImageUndefined"));				

				// Only the form file named "file16" is read. Its bare file name must carry one of
				// the listed extensions.
				var image = request.Form.Files["file16"];

				if (image != null && image.Length > 0)
				{
					string fileName = System.IO.Path.GetFileName(image.FileName);

					string[] allowedExtensions = new[] { "jpg", "gif", "png", "bmp", "ico" };
					if (!fileName.CheckExtentionValid(allowedExtensions))
						throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"), string.Join(", ", allowedExtensions)));

					// The image is scaled to 16x16 and saved under wwwroot/img/tasktypes using the
					// uploaded file name, and Image16 stores only that name.
					string path = AppServicesHelper.HostingEnvironment.ContentRootPath + string.Format(@"/wwwroot/img/tasktypes/{0}", fileName);

					taskType.Image16 = fileName;
					image.OpenReadStream().ScaleImage(16, 16).Save(path);
				}
			}

			// A new type gets one value row per global setting, holding the current global values,
			// plus copies of the standard template type's main fields.
			if (taskType.Id == 0)
			{
				dc.TaskTypes.Add(taskType);

				var typeSettings = dc.TaskTypeSettings.Select(x => new { x.Id, x.Value, x.IntValue, x.BitValue });

				foreach (var typeSetting in typeSettings)
				{
					taskType.TaskTypeSettingsValues.Add(new TaskTypeSettingsValue
					{
						SettingId = typeSetting.Id,
						IntValue = typeSetting.IntValue,
						BitValue = typeSetting.BitValue,
						Value = typeSetting.Value
					});
				}

				// First throws if there is no standard type with an empty or null ControllerName.
				var standartType = dc.TaskTypes.First(x => x.IsStandart &&
                    (x.ControllerName == "" || x.ControllerName == null)).TaskTypeMainFields.ToList();

                foreach (var p in standartType)
                {
                    var newMainField = new TaskTypeMainField
                    {
                        DefaultValueXml = p.DefaultValueXml,
                        NameXml = p.NameXml,
                        HintXml = p.HintXml,
                        MainField = p.MainField
                    };

                    // Each copied main field also receives new copies of its per-role permissions.
                    newMainField.TaskTypeMainFieldPermissions.AddRange(p.TaskTypeMainFieldPermissions.Select(t => new TaskTypeMainFieldPermission
                    {
                        CanCreate = t.CanCreate,
                        CanEdit = t.CanEdit,
                        IsRequired = t.IsRequired,
                        RoleId = t.RoleId
                    }
                    ));

                    taskType.TaskTypeMainFields.Add(newMainField);
                }
                
			}
			else if(submitModel.UseComplexOrder)
			{
				// A separate copy is made so that entries can be dropped from it while the
				// entity's own collection stays unchanged. Every current template starts out
				// marked for removal.
				List<TaskTypeComplexOrderTemplate> toRemove = new List<TaskTypeComplexOrderTemplate>(taskType.TaskTypeComplexOrderTemplate.ToList());

                if (submitModel.ComplexOrderTemplates != null)
                {
                    foreach (var cot in submitModel.ComplexOrderTemplates)
                    {
                        // A submitted template with a positive Id updates the matching existing
                        // one and stays, unless it is flagged Remove. A positive Id that does not
                        // match any existing template is ignored. Any other Id adds a new
                        // template. For example, existing {1,2,3} submitted as {1}, {2, Remove},
                        // {0} updates 1, adds one new template, and deletes 2 and 3.
                        if (cot.Id > 0)
                        {
                            var oldCot = taskType.TaskTypeComplexOrderTemplate.FirstOrDefault(p => p.Id == cot.Id);

                            if (oldCot != null && !cot.Remove)
                            {
                                oldCot = _mapper.Map(cot, oldCot);

                                var removeItem = toRemove.FirstOrDefault(p => p.Id == oldCot.Id);
                                
                                if(removeItem != null)
                                    toRemove.Remove(removeItem);
                            }
                        }
                        else
                        {
                            var newCot = _mapper.Map(cot, new TaskTypeComplexOrderTemplate());
                            taskType.TaskTypeComplexOrderTemplate.Add(newCot);
                        }
                    }
                }

                // When ComplexOrderTemplates is null, nothing is kept, so every existing template
                // is deleted.
                if (toRemove.Any())
                {
                    dc.TaskTypeComplexOrderTemplate.RemoveRange(toRemove);
                }
            }

			// Every save stamps the change time and the editing user before committing.
			taskType.Changed = DateTime.Now;
			IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
			taskType.EditorId = identity.Id;

			dc.SubmitChanges();

			return result;
		}

		/// <summary>
		/// Throws when type is null. Otherwise copies the entity's shared fields into a new submit
		/// model.
		/// </summary>
		public ITaskTypeSubmitModel GetTaskTypeSubmitModel(TaskType type)
		{
			if (type == null)
				throw new ArgumentNullException(ResourceHelper.GeneralResource("TaskType.NotFound"));

			var submitModel = new TaskTypeSubmitModel();

			submitModel = (TaskTypeSubmitModel)_mapper.Map<ITaskType, ITaskType>(type, submitModel);

			return submitModel;
		}

		/// <summary>
		/// Returns without saving when the type, the setting key, or the per-type value row is
		/// missing, or when the new value equals the stored Value string.
		/// </summary>
		public void ChangeTypeSettingValue(AlraNixDataContext dc, int typeid, string settingKey, string settingValue, IAlraNixIdentity identity)
		{
			var type = dc.TaskTypes.FirstOrDefault(x => x.Id == typeid);

			if (type == null)
				return;

			var setting = dc.TaskTypeSettings.FirstOrDefault(x => x.Key == settingKey);

			if (setting == null)
				return;

			// For a standard type the global setting itself changes, which also changes the values
			// used to seed types created or reset later.
			if (type.IsStandart)
			{
				if (setting.Value == settingValue)
					return;

				setting.ChangeValue(settingValue);

				setting.Changed = DateTime.Now;
				setting.EditorId = identity.Id;
			}
			else
			{
				var typeSetting = dc.TaskTypeSettingsValues.FirstOrDefault(x => x.TypeId == typeid && x.SettingId == setting.Id);

				if (typeSetting == null)
					return;

				if (typeSetting.Value == settingValue)
					return;

				// Per-type rows are changed through ChangeValue, which receives the setting's
				// FieldTypeId together with the new text.
				typeSetting.ChangeValue(setting.FieldTypeId, settingValue);

				typeSetting.Changed = DateTime.Now;
				typeSetting.EditorId = identity.Id;
			}

			dc.SubmitChanges();
		}

		/// <summary>
		/// Resets one non-standard type's value rows to the current global values. Standard types
		/// are skipped because they already read the globals.
		/// </summary>
		public void SetTypeSettingsToDefault(AlraNixDataContext dc, int typeid, IAlraNixIdentity idenity)
		{
			var type = dc.TaskTypes.FirstOrDefault(x => x.Id == typeid);

			if (type == null)
				return;

			if (type.IsStandart)
				return;

			var typeSettings = dc.TaskTypeSettingsValues.Where(x => x.TypeId == typeid).ToList();

			var settings = dc.TaskTypeSettings.Select(x => new { x.Id, x.Value, x.IntValue, x.BitValue }).ToList();

			foreach (var typeSetting in typeSettings)
			{
				// First throws if a value row points to a setting id that has no global row.
				var s = settings.First(x => x.Id == typeSetting.SettingId);
				typeSetting.Value = s.Value;
				typeSetting.IntValue = s.IntValue;
				typeSetting.BitValue = s.BitValue;
			}

			type.Changed = DateTime.Now;
			type.EditorId = idenity.Id;

			dc.SubmitChanges();
		}

		/// <summary>
		/// Resets every per-type value row of every type to the global values. The dictionary
		/// indexer throws KeyNotFoundException for a row whose SettingId has no global setting.
		/// </summary>
		public void SetAllTypeSettingsToDefault(AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var settings = dc.TaskTypeSettings.Select(x => new { x.Id, x.Value, x.IntValue, x.BitValue }).ToDictionary(x => x.Id, x=> new { x.Value, x.IntValue, x.BitValue });
			
			var typeSettings = dc.TaskTypeSettingsValues.ToList();

			foreach (var typeSetting in typeSettings)
			{
				typeSetting.Value = settings[typeSetting.SettingId].Value;
				typeSetting.IntValue = settings[typeSetting.SettingId].IntValue;
				typeSetting.BitValue = settings[typeSetting.SettingId].BitValue;
			}

			// Each distinct owning type is stamped once, however many of its rows were reset.
			foreach(var t in typeSettings.Select(x => x.TaskType).Distinct())
			{
				t.Changed = DateTime.Now;
				t.EditorId = identity.Id;
			}

			dc.SubmitChanges();
		}

		/// <summary>
		/// Throws a plain Exception when the type or the setting is missing. For a standard type,
		/// Id in the result is the global setting's Id. For other types it is the Id of the
		/// per-type value row.
		/// </summary>
		public TaskTypeSettingsView GetTypeSettingView(AlraNixDataContext dc, int typeid, string settingKey, IAlraNixIdentity identity)
		{
			var type = dc.TaskTypes.FirstOrDefault(x => x.Id == typeid);

			if (type == null)
				throw new Exception("Ticket type is not defined");

			if (type.IsStandart)
			{
				var setting = dc.TaskTypeSettings.FirstOrDefault(x => x.Key == settingKey);

				if (setting == null)
					throw new Exception("Not found current setting in standart ticket type");

				return new TaskTypeSettingsView
				{
					BackGroundColor = setting.BackGroundColor,
					BitValue = setting.BitValue,
					Description = setting.Description,
					Id = setting.Id,
					FieldTypeId = setting.FieldTypeId,
					IntValue = setting.IntValue,
					Key = setting.Key,
					Name = setting.Name,
					SortOrder = setting.SortOrder,
					Value = setting.Value,
					GroupId = setting.GroupId,
					CustomName = setting.CustomName,
				};
			}

			var seting = type.TaskTypeSettingsValues.FirstOrDefault(x => x.TaskTypeSetting.Key == settingKey);

			if (seting == null)
				throw new Exception("Not found current seting in ticket type");

			return new TaskTypeSettingsView
			{
				BackGroundColor = seting.TaskTypeSetting.BackGroundColor,
				BitValue = seting.BitValue,
				Description = seting.TaskTypeSetting.Description,
				Id = seting.Id,
				FieldTypeId = seting.TaskTypeSetting.FieldTypeId,
				IntValue = seting.IntValue,
				Key = seting.TaskTypeSetting.Key,
				Name = seting.TaskTypeSetting.Name,
				SortOrder = seting.TaskTypeSetting.SortOrder,
				Value = seting.Value,
				GroupId = seting.TaskTypeSetting.GroupId,
				CustomName = seting.TaskTypeSetting.CustomName
			};
		}

		public List<TaskTypeSettingsView> GetTypeSettingsListView(AlraNixDataContext dc, int id, IAlraNixIdentity identity)
		{
			// Any id that is not an existing standard type takes this branch, so an unknown id
			// returns an empty list rather than the global settings.
			if (!dc.TaskTypes.Any(x => x.Id == id && x.IsStandart))
			{
				return dc.TaskTypeSettingsValues.Where(x => x.TypeId == id)
					.Select(x => new TaskTypeSettingsView
					{
						BackGroundColor = x.TaskTypeSetting.BackGroundColor,
						BitValue = x.BitValue,
						Description = x.TaskTypeSetting.Description,
						Id = x.Id,
						FieldTypeId = x.TaskTypeSetting.FieldTypeId,
						IntValue = x.IntValue,
						Key = x.TaskTypeSetting.Key,
						Name = x.TaskTypeSetting.Name,
						SortOrder = x.TaskTypeSetting.SortOrder,
						Value = x.Value,
						GroupId = x.TaskTypeSetting.GroupId,
						CustomName = x.TaskTypeSetting.CustomName
					})		
					.OrderByDescending(x => x.GroupId)
				    .ThenBy(x => x.SortOrder)
					.ToList();
			}

			return dc.TaskTypeSettings
				.Select(x => new TaskTypeSettingsView
				{
					BackGroundColor = x.BackGroundColor,
					BitValue = x.BitValue,
					Description = x.Description,
					Id = x.Id,
					FieldTypeId = x.FieldTypeId,
					IntValue = x.IntValue,
					Key = x.Key,
					Name = x.Name,
					SortOrder = x.SortOrder,
					Value = x.Value,
					GroupId = x.GroupId,
					CustomName = x.CustomName
				})
				.OrderByDescending(x => x.GroupId)
				.ThenBy(x => x.SortOrder)
				.ToList();
		}

		/// <summary>
		/// Creates a new non-standard, deletable type from an existing one. What gets copied is
		/// decided by the flags in copyModel. Throws ArgumentException when the source type is
		/// missing.
		/// </summary>
		public TaskType CopyTaskType(AlraNixDataContext dc, TaskTypeCopyViewModel copyModel)
		{
			var taskType = dc.TaskTypes.FirstOrDefault(x => x.Id == copyModel.TypeId);

			if (taskType == null)
				throw new ArgumentException(ResourceHelper.GeneralResource("TaskType.NotFound"));

			var type = new TaskType();

			type = (TaskType)_mapper.Map<ITaskType, ITaskType>(taskType, type);

			type.Id = 0;
			type.IsStandart = false;
			type.NotDeleted = false;

			// The XML mapped from the source is cleared first, so the copy's name and description
			// hold only the current-language text taken from copyModel.
			type.NameXml = null;
			type.DescriptionXml = null;
			type.NameXml = copyModel.Name.SetCurrentLanguageText(type.NameXml);
			type.Description = copyModel.Description;
			type.DescriptionXml = copyModel.Description.SetCurrentLanguageText(type.DescriptionXml);

			List<TaskTypeMainField> fields = new List<TaskTypeMainField>();
			List<TaskTypeSettingsValue> settings = new List<TaskTypeSettingsValue>();

			// Settings come from the global defaults when the source is standard, since it has no
			// value rows, or when copying settings was not requested. Otherwise the source's own
			// values are copied.
			if (taskType.IsStandart || !copyModel.IsCopyTypeSettings)
			{
				var values = dc.TaskTypeSettings.Select(x => new { x.Id, x.Value, x.IntValue, x.BitValue }).ToList();

				settings.AddRange(
							values.Select(sett => new TaskTypeSettingsValue()
							{
								SettingId = sett.Id,
								IntValue = sett.IntValue,
								BitValue = sett.BitValue,
								Value = sett.Value
							}));
			}
			else
			{
				var settingsVal = taskType.TaskTypeSettingsValues.ToList();

				settings.AddRange(
							settingsVal.Select(setting => new TaskTypeSettingsValue
							{
								SettingId = setting.SettingId,
								IntValue = setting.IntValue,
								BitValue = setting.BitValue,
								Value = setting.Value
							})
						);
			}


			// Main fields and their permissions come from the standard template type unless the
			// source is non-standard and IsCopyTypeMainFieldPermissions is set. In that case the
			// source's own main fields are copied.
			var standartType = taskType.IsStandart || !copyModel.IsCopyTypeMainFieldPermissions
				? dc.TaskTypes.First(x => x.IsStandart &&
                    (x.ControllerName == "" || x.ControllerName == null)).TaskTypeMainFields.ToList()
                : taskType.TaskTypeMainFields.ToList();

			foreach (var p in standartType)
			{
				var newMainField = new TaskTypeMainField
				{
					DefaultValueXml = p.DefaultValueXml,
					NameXml = p.NameXml,
					HintXml = p.HintXml,
					MainField = p.MainField
				};

				newMainField.TaskTypeMainFieldPermissions.AddRange(p.TaskTypeMainFieldPermissions.Select(t => new TaskTypeMainFieldPermission
				{
					CanCreate = t.CanCreate,
					CanEdit = t.CanEdit,
					IsRequired = t.IsRequired,
					RoleId = t.RoleId
				}
				));

				fields.Add(newMainField);
			}

			type.TaskTypeSettingsValues.AddRange(settings);
			type.TaskTypeMainFields.AddRange(fields);

			// The copy is linked to the same services as the source.
			if (copyModel.IsBindToTypeServices)
			{
				var services = dc.ServiceTaskTypes.Where(x => x.TaskTypeId == taskType.Id).Select(x => x.ServiceId).ToArray();

				type.ServiceTaskTypes.AddRange(services.Select(x => new ServiceTaskType { ServiceId = x }));
			}

			dc.TaskTypes.Add(type);

			// This first save gives the new type its Id, which the additional-field copies below
			// are attached to.
			dc.SubmitChanges();

			// Additional fields are copied one at a time, with old ids mapped to new ids. A second
			// pass then points each copy's ContainerId at the copied container. For example, old
			// field 10 inside container 5, copied as 21 and 20, gives the map {5→20, 10→21}, and
			// field 21 gets ContainerId 20.
			if (copyModel.IsCopyAdditionalField)
			{
				List<TaskTypeField> oldTaskTypeFields = taskType.TaskTypeFields.ToList();

				if (oldTaskTypeFields.Count > 0)
				{
					Dictionary<int, int> oldAndNewfieldDictionary = new Dictionary<int, int>();
					List<TaskTypeField> newFields = new List<TaskTypeField>();

					foreach (var f in oldTaskTypeFields)
					{
						var newField = AddTaskTypeField(dc, f, type);

						oldAndNewfieldDictionary.Add(f.Id, newField.Id);
						newFields.Add(newField);
					}

					foreach (var f in oldTaskTypeFields.Where(f => f.ContainerId.HasValue))
					{
						// A container that is not among the source's fields has no entry in the
						// map, and AddTaskTypeField does not set ContainerId, so that copy ends up
						// with no container.
						if (oldAndNewfieldDictionary.ContainsKey(f.ContainerId.Value))
						{
							var n = newFields.FirstOrDefault(x => x.Id == oldAndNewfieldDictionary[f.Id]);
							n.ContainerId = oldAndNewfieldDictionary[f.ContainerId.Value];
							dc.SubmitChanges();
						}
					}
				}
			}

			return type;
		}

		/// <summary>
		/// Copies one additional field with its role permissions onto newType, with NotDeleted and
		/// TypeLocked reset to false, then copies its combo-box options.
		/// </summary>
		private TaskTypeField AddTaskTypeField(AlraNixDataContext dc, TaskTypeField f, TaskType newType)
		{
			var newField = new TaskTypeField
			{
				NameXml = f.NameXml,

				DefaultValueXml = f.DefaultValueXml,
				FieldTypeId = f.FieldTypeId,

				NotDeleted = false,
				IsRequired = f.IsRequired,
				DefaultValue = f.DefaultValue,
				HintXml = f.HintXml,
				UnitXml = f.UnitXml,
				ShowAdditionalFields = f.ShowAdditionalFields,
				TypeLocked = false,
				SortOrder = f.SortOrder,
				Parameters = f.Parameters,
				StyleXml = f.StyleXml,
				IsSelectTree = f.IsSelectTree,

				CustomFieldId = f.CustomFieldId
			};

			newField.TaskTypeFieldPermissions.AddRange(f.TaskTypeFieldPermissions.Select(x => new TaskTypeFieldPermission
			{
				CanEdit = x.CanEdit,
				CanInput = x.CanInput,
				RoleId = x.RoleId
			}));

			newType.TaskTypeFields.Add(newField);

			// Saved here so that newField.Id exists before the root combo boxes below store it in
			// TaskTypeFieldId.
			dc.SubmitChanges();

			List<TaskTypeComboBox> comboBoxesList = f.TaskTypeComboBoxes.ToList();

			if (comboBoxesList.Count > 0)
			{
				// If any option has a parent, the options form a tree. Only the roots are copied
				// here, and GetComboBox rebuilds their children recursively. Otherwise each option
				// is copied flat with its name, ParentId and Path.
				if (comboBoxesList.Any(x => x.ParentId.HasValue))
				{
					foreach (var c in comboBoxesList.Where(x => !x.ParentId.HasValue))
					{
						var newCombobox = new TaskTypeComboBox
						{
							NameXml = c.NameXml,
							ParentId = null,
							SortOrder = c.SortOrder,
							TaskTypeFieldId = newField.Id
						};

						newCombobox = GetComboBox(newCombobox, c);

						newField.TaskTypeComboBoxes.Add(newCombobox);
					}
				}
				else
				{
					newField.TaskTypeComboBoxes.AddRange(comboBoxesList.Select(x => new TaskTypeComboBox
					{
						NameXml = x.NameXml,
						ParentId = x.ParentId,
						Path = x.Path
					}));
				}
			}

			// A second save commits the copied combo boxes.
			dc.SubmitChanges();

			return newField;
		}

		/// <summary>
		/// Copies comboBox's children under newComboBox depth first, giving each copy the same
		/// TaskTypeFieldId. Children are linked through the collection rather than through
		/// ParentId. Returns the same newComboBox it was given.
		/// </summary>
		private TaskTypeComboBox GetComboBox(TaskTypeComboBox newComboBox, TaskTypeComboBox comboBox)
		{
			if (comboBox.TaskTypeComboBoxes.Any())
			{
				foreach (var c in comboBox.TaskTypeComboBoxes)
				{
					var newCombobox = new TaskTypeComboBox
					{
						NameXml = c.NameXml,
						SortOrder = c.SortOrder,
						TaskTypeFieldId = newComboBox.TaskTypeFieldId
					};

					newCombobox = GetComboBox(newCombobox, c);

					newComboBox.TaskTypeComboBoxes.Add(newCombobox);
				}
			}

			return newComboBox;
		}
				
		/// <summary>
		/// Both flags start true and are changed only for the checks that were requested. The
		/// method uses its own data context.
		/// </summary>
		public CheckTaskTypeRequiredFieldsResult CheckTaskTypeRequiredFields(int taskTypeId, bool checkMainFields, bool checkAddFields, IAlraNixIdentity identity,
			List<int> excludeMainIds = null, List<int> excludeAddIds = null)
		{
			var result = new CheckTaskTypeRequiredFieldsResult
			{
				AddFieldsValid = true,
				MainFieldsValid = true
			};

			using (var dc = new AlraNixDataContext())
			{
				if (checkMainFields)
				{				
					var taskTypeMainFields = dc.TaskTypeMainFields.Where(p => p.TaskTypeId == taskTypeId);
					
					if(excludeMainIds != null)
					{
						// Main fields are excluded by their MainField value, not by their row Id.
						taskTypeMainFields = taskTypeMainFields.Where(p => !excludeMainIds.Contains(p.MainField));
					}

					// Main fields are invalid when any field that is required for the caller's
					// role has an empty DefaultValue. The empty test runs in memory after ToList.
					result.MainFieldsValid = !taskTypeMainFields
                                        .Where(s => 
                                        s.TaskTypeMainFieldPermissions
                                        .Where(p => p.RoleId == identity.RoleId && p.IsRequired)
                                        .Any()
                                    )
									.ToList()
									.Any(p => string.IsNullOrEmpty(p.DefaultValue));
				}

                if (checkAddFields)
				{
					// For additional fields, the required flag is on the field itself, and
					// exclusions are matched by field Id. For example, two required fields with
					// defaults "" and "x" make AddFieldsValid false.
					var taskTypeFields = dc.TaskTypeFields.Where(p => p.TypeId == taskTypeId && p.IsRequired);

					if(excludeAddIds != null)
					{
						taskTypeFields = taskTypeFields.Where(p => !excludeAddIds.Contains(p.Id));
					}

					result.AddFieldsValid = !taskTypeFields.ToList()
									.Any(p => string.IsNullOrEmpty(p.DefaultValue));
				}
			}

			return result;
		}
	}
}
