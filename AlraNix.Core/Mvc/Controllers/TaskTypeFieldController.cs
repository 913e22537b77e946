/*
 * Handles editing of a task type's fields. The list shows only fields of the type id kept in
 * State. The popup editor seeds new fields and formats default values for display. On save,
 * default values, per-language text, role permissions and drop-down options are normalised before
 * they are persisted. The type-specific Create(string) must run first, because it sets TaskTypeId
 * and the parameterless Create() rejects 0. A group of AJAX actions manages the tree of drop-down
 * options, which is ordered by SortOrder and archived through Path prefixes. After every save the
 * task-type and permission caches are cleared.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Mvc;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
	/// <summary>
	/// Контроллер полей типа
	/// </summary>
	[Security]
	public class TaskTypeFieldController : EntityFieldTableController<TaskTypeField>
	{

		/// <summary>
		/// Идентификатор типа
		/// </summary>
		protected int TaskTypeId;
		/// <summary>
		/// Set to true by EntityPropertyChanged when ShowInList, ShortName or Units change; nothing
		/// in this controller resets it.
		/// </summary>
		protected bool Recache = false;

		/// <summary>
		/// Список полей
		/// </summary>
		[AllowedRole("edittasktypes")]
		public override void List()
		{
			LayoutPath = "none";
			// The ".ivp" suffix is added only when it is missing, so a repeated call never
			// produces a doubled suffix.
			if (ViewData.Contains("Controller") && !ViewData["Controller"].ToString().ToLower().Contains(".ivp"))
			{
				ViewData["Controller"] += ".ivp";
			}

			// With nolayout=true only the table partial is rendered, so the grid can be reloaded
			// without the page frame.
			if (RequestHelper.QueryForm(Request, "nolayout") == "true")
			{
				LayoutPath = "none";
				TemplatePath = "~/views/tasktypefield/_table.haml";
			}

			// When the user has no time zone, the TimeZone value from the database settings is
			// used.
			ViewData["userTimeZoneId"] = Identity.TimeZoneId ?? Settings.DBSettings["TimeZone"];
			base.List();
		}

		/// <summary>
		/// Создание нового поля
		/// </summary>
		[AllowedRole("edittasktypes")]
		public void Create(string tasktypeid)
		{
			// If parsing fails, TaskTypeId stays 0 and the Create() override then throws.
			Int32.TryParse(tasktypeid, out TaskTypeId);
			base.Create();
		}

		/// <summary>
		/// Создание нового поля
		/// </summary>
		[AllowedRole("edittasktypes")]
		public override void Create()
		{
			if (TaskTypeId == 0)
			{
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.TypeIdUndefined"));
			}
			base.Create();
		}
		/// <summary>
		/// Сохранить поле
		/// </summary>
		[AllowedRole("edittasktypes")]
		public override void Save()
		{
			base.Save();
		}

		[AllowedRole("edittasktypes")]
		public override void View(string entityid)
		{
			base.View(entityid);
		}

		/// <summary>
		/// Фильтрация
		/// </summary>
		protected override IQueryable<TaskTypeField> CustomFilter(AlraNixDataContext dc, IQueryable<TaskTypeField> query)
		{
			int taskTypeId;
			// A missing or non-numeric tb_tasktypeid gives 0, which returns an always-empty query
			// instead of fields of every type.
			Int32.TryParse(State["tb_tasktypeid"], out taskTypeId);
			if (taskTypeId == 0)
			{
				return query.Where(q => false);
			}
			return query.Where(q => q.TypeId == taskTypeId);
		}

		protected override void BeforeEntityInitialized(AlraNixDataContext dc, TaskTypeField entity)
		{
			// The handler is attached before the entity is initialised, so later property
			// assignments, such as form binding, can set Recache.
			entity.PropertyChanged += EntityPropertyChanged;
		}

		void EntityPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Names are compared after ToUpperInvariant, so the comparison ignores case.
			if (e.PropertyName.ToUpperInvariant() == "SHOWINLIST" ||
				e.PropertyName.ToUpperInvariant() == "SHORTNAME" ||
				e.PropertyName.ToUpperInvariant() == "UNITS")
			{
				Recache = true;
			}
		}

		/// <summary>
		/// Просмотр поля
		/// </summary>
		protected override void EntityLoaded(AlraNixDataContext dc, TaskTypeField entity)
		{
			if (entity.Id == 0)
			{
				// При создании - устанавливаем начальные данные
				entity.TypeId = TaskTypeId;
				entity.FieldTypeId = (int)FieldType.String;
				// Count + 1 is evaluated before the string is appended; with 4 existing fields for
				// the type this gives "5|0".
				entity.SortOrder = dc.TaskTypeFields.Count(ttf => ttf.TypeId == TaskTypeId) + 1 + "|0";
			}

			// Преобразуем значение к локальному формату
			if (entity.FieldType == FieldType.Numeric && !string.IsNullOrEmpty(entity.DefaultValue))
			{
				// Stored numeric defaults are shown in the local format; BeforeSubmit converts the
				// posted value back.
				entity.DefaultValue = FormatHelper.ToLocalNumber(entity.DefaultValue);
			}

			ViewData["options"] = TaskTypeField.Options;
			ViewData["roles"] = dc.Roles.OrderBy(r => r.SortOrder).ToList();

			ViewData["typefieldpermissions"] = entity.TaskTypeFieldPermissions.ToList();
			ViewData["timezoneid"] = Identity.TimeZoneId;
			// Only active top-level options (ParentId null) are loaded here, sorted by SortOrder;
			// children come later through GetChildCombo.
			ViewData["comboList"] = TaskTypeComboBox.GetActuals(entity.TaskTypeComboBoxes.AsQueryable()).Where(x => x.ParentId == null).OrderBy(x => x.SortOrder).ToList();
			ViewData["comboboxcontrollername"] = "tasktypefield.ivp";

			LayoutPath = "~/views/layouts/popup.haml";
			RegisterStylesheet("tasktype/field.css");
			RegisterScript("jquery.elastic.js", "jquery-ui.min.js", "fieldcombobox.js");
			base.EntityLoaded(dc, entity);
		}

		/// <summary>
		/// Перед сохранением
		/// </summary>
		protected override void BeforeSubmit(AlraNixDataContext dc, TaskTypeField entity)
		{
			if (entity.FieldType == FieldType.Date)
			{
				// A date default is converted from the user's time zone to the server's local time
				// zone before it is stored.
				entity.DefaultValue = FormatHelper.ToServerTimeZone(entity.DefaultValue, Identity.TimeZoneId, TimeZoneInfo.Local.Id);
			}

			// Режем скобки, которые различные редакторы автоматически вставляют при копипасте
			var regexp = new System.Text.RegularExpressions.Regex("(<[a-z][^>]*?)(\\s*/>)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var cleanName = !string.IsNullOrEmpty(entity.Name) ? regexp.Replace(entity.Name, "") : entity.Name;
			var cleanUnits = !string.IsNullOrEmpty(entity.Unit) ? regexp.Replace(entity.Unit, "") : entity.Unit;
			var cleanHint = !string.IsNullOrEmpty(entity.Hint) ? regexp.Replace(entity.Hint, "") : entity.Hint;

			// The cleaned text is written into the XML as the current language's text.
			entity.NameXml = LINQHelper.SetCurrentLanguageText(cleanName, entity.NameXml);
			entity.UnitXml = LINQHelper.SetCurrentLanguageText(cleanUnits, entity.UnitXml);
			entity.HintXml = LINQHelper.SetCurrentLanguageText(cleanHint, entity.HintXml);

			// Для строки и текста создаем флекс информацию
			if (entity.FieldType == FieldType.String || entity.FieldType == FieldType.Text)
			{
				entity.DefaultValueXml = LINQHelper.SetCurrentLanguageText(entity.DefaultValue, entity.DefaultValueXml);
			}

			if (entity.FieldType == FieldType.Numeric)
			{
				// For numeric fields the default is read straight from the posted "defaultvalue"
				// and becomes an invariant number or an empty string.
				entity.DefaultValue = FormatHelper.ToInvariantNumberOrEmptyString(RequestHelper.QueryForm(Request, "defaultvalue"));
			}

			if (entity.FieldType == FieldType.Bool)
			{
				entity.DefaultValue = RequestHelper.QueryForm(Request, "defaultvalue");
			}

			// These flags change only when the form posts them, and Convert.ToBoolean throws on
			// text that is not a boolean.
			if (RequestHelper.QueryForm(Request, "typelocked") != null)
			{
				entity.TypeLocked = Convert.ToBoolean(RequestHelper.QueryForm(Request, "typelocked"));
			}

			if (RequestHelper.QueryForm(Request, "notdeleted") != null)
			{
				entity.NotDeleted = Convert.ToBoolean(RequestHelper.QueryForm(Request, "notdeleted"));
			}

			// Обновляем права для ролей
			foreach (var role in dc.Roles.ToList())
			{
				// Each role has two posted keys, r_role_{id} for editing and r_irole_{id} for
				// input.
				var edit = RequestHelper.QueryForm(Request, "r_role_" + role.Id);
				var input = RequestHelper.QueryForm(Request, "r_irole_" + role.Id);

				// Очищаем NULL
				bool? existCanEdit = !string.IsNullOrEmpty(edit) && edit != "null" ? (edit == "True" ? true : false) : (bool?)null;
				var existCanInput = !string.IsNullOrEmpty(input);

				// SingleOrDefault throws if more than one permission row exists for the same role.
				var typFieldPermission = entity.TaskTypeFieldPermissions.SingleOrDefault(p => p.RoleId == role.Id);
				if (typFieldPermission != null)
				{
					typFieldPermission.CanEdit = existCanEdit;
					typFieldPermission.CanInput = existCanInput;
				}
				else
				{
					// Roles without a row get a new one; for a field not yet saved, entity.Id and
					// so FieldId are 0 here.
					entity.TaskTypeFieldPermissions.Add(new TaskTypeFieldPermission { CanEdit = existCanEdit, RoleId = role.Id, FieldId = entity.Id, CanInput = existCanInput });
				}
			}

			// Drop-down options are kept only for Select fields.
			if (entity.FieldType != FieldType.Select && entity.TaskTypeComboBoxes.Any())
				entity.TaskTypeComboBoxes.Clear();

			if (entity.Id == 0)
			{
				// Новые поля - это доп. 
				entity.ShowAdditionalFields = true;
			}

			// Submits only when the change set has pending work, and first stamps the owning task
			// type with the change time and editor.
			var changedObject = dc.GetChangeSet();
			if (changedObject.Updates.Count > 0 || changedObject.Inserts.Count > 0 || changedObject.Deletes.Count > 0)
			{
				// Falls back to loading the task type by TypeId when the navigation property is
				// not loaded.
				var taskType = entity.TaskType
					               ?? dc.TaskTypes.SingleOrDefault(x => x.Id == entity.TypeId);
				if (taskType != null)
				{
					taskType.Changed = DateTime.Now;
					taskType.EditorId = Identity.Id;
				}
				dc.SubmitChanges();
			}
		}

		/// <summary>
		/// После сохранения
		/// </summary>
		protected override void AfterSubmit(AlraNixDataContext dc, TaskTypeField entity)
		{
			base.AfterSubmit(dc, entity);

			// The caches are cleared after every save so the new field settings, permissions and
			// display rights take effect.
			dc.ClearCacheTaskTypes();
			dc.ClearCacheTaskMainFieldsPermissions();
			dc.ClearCacheTaskTypeFieldPermissions();

			// Обновить кеш прав на отображение для полей
			dc.GetTaskTypeFieldPermissions(new[] { 1 });
		}

		/// <summary>
		/// Форма задания значения по умолчанию
		/// </summary>
		public void GetDefaultValueField(string fieldtypeid)
		{
			int fieldTypeId;
			// A non-numeric type id returns without rendering anything.
			if (!Int32.TryParse(fieldtypeid, out fieldTypeId))
			{
				return;
			}
			ViewData["fieldtypeid"] = fieldtypeid;
			LayoutPath = "none";
			TemplatePath = "~/views/tasktypefield/defaultvalue.haml";
			RenderView();
		}

		/// <summary>
		/// Название типа поля
		/// </summary>
		[Obsolete("Перенесено в хелпер AlraNix.Domain.Helpers.EntityFormAttributeGroupHelpers")]
		public static string GetFieldTypeName(int fieldTypeId)
		{
			// Unknown type ids map to an empty string.
			switch (fieldTypeId)
			{
				case (int)FieldType.Date:
					return ResourceHelper.GeneralResource("Task.Date");
				case (int)FieldType.Bool:
					return ResourceHelper.GeneralResource("Task.Checkbox");
				case (int)FieldType.Numeric:
					return ResourceHelper.GeneralResource("Common.Number");
				case (int)FieldType.Select:
					return ResourceHelper.GeneralResource("Task.Dropdown");
				case (int)FieldType.String:
					return ResourceHelper.GeneralResource("Task.String");
				case (int)FieldType.Text:
					return ResourceHelper.GeneralResource("Task.Text");
				case (int)FieldType.File:
					return ResourceHelper.GeneralResource("Task.File");
				case (int)FieldType.CustomHtml:
					return ResourceHelper.GeneralResource("Task.CustomHtml");
				default:
					return "";
			}
		}

		#region Удаление полей

		[AllowedRole("edittasktypes")]
		public override void Delete()
		{
			using (var dataContext = new AlraNixDataContext())
			{
				// The id is either a comma-separated list or a single number; "3,7" yields [3, 7].
				if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
					throw new ArgumentException("Идентификатор записи не передан");

				int[] ids;
				// A comma at position 0 sends the value to the single-id branch, where parsing
				// fails and throws.
				if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
				{
					ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
				}
				else
				{
					ids = new int[1];
					if (!Int32.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]))
						throw new ArgumentException("Неправильный идентификатор");
				}

				var set = dataContext.Set<TaskTypeField>();
				foreach (var id in ids)
				{
					var taskTypeField = set.FirstOrDefault(ttf => ttf.Id == id);
					// A protected field aborts the whole request before SubmitChanges, so file
					// removals already queued in this context are discarded.
					if (taskTypeField != null && taskTypeField.NotDeleted)
					{
						throw new ArgumentException("Ошибка. Один или несколько типов заявок защищён от удаления!");
					}
					// Task files attached to each field are removed before the fields themselves
					// are deleted.
					dataContext.TaskFiles.RemoveRange(dataContext.TaskFiles.Where(tf => tf.FieldId == id));
				}
				dataContext.SubmitChanges();

				// Selects fields outside the deleted set whose container is being deleted or no
				// longer exists.
				var list = dataContext.TaskTypeFields.Where(s => s.ContainerId != null && !ids.Contains(s.Id) && (ids.Contains(s.ContainerId.Value) || !dataContext.TaskTypeFields.Select(ss => ss.Id).Contains(s.ContainerId.Value))).ToList();

				foreach (var fields in list)
				{
					// Protected orphans are detached from their container; all other orphans are
					// removed.
					if (fields.NotDeleted)
						fields.ContainerId = null;

					else
						dataContext.TaskTypeFields.Remove(fields);

				}
				if (list.Count > 0)
					dataContext.SubmitChanges();

			}
			// The field records themselves are handled by the base Delete after the cleanup.
			base.Delete();
		}

		#endregion Удаление полей

		[AllowedRole("edittasktypes")]
		public void SaveOrder()
		{
			// Options receive SortOrder 1, 2, … in posted order, and unknown ids do not use up a
			// number: for [12, 99, 5] with 99 missing, 12 gets 1 and 5 gets 2.
			var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
			var i = 1;
			try
			{
				using (var dataContext = new AlraNixDataContext())
				{
					foreach (var id in ids)
						{
						var taskTypeComboBox = dataContext.TaskTypeComboBoxes.SingleOrDefault(s => s.Id == id);
							if (taskTypeComboBox != null)
						{
							taskTypeComboBox.SortOrder = i;
							i++;
						}
					}
					dataContext.SubmitChanges();
				}
			}
			catch (Exception ex)
			{
				// Errors are returned as an AJAX result rather than propagated.
				RenderJson(new AJAXResult(ex));
				return;
			}
			RenderJson(new AJAXResult());
		}

		/// <summary>
		/// Сохранить опцию списка
		/// </summary>
		[AllowedRole("edittasktypes")]
		public void EditCombo()
		{
			int id;
			int fieldId;
			int parentId;
			var name = RequestHelper.QueryForm(Request, "name");
			Int32.TryParse(RequestHelper.QueryForm(Request, "id"), out id);
			Int32.TryParse(RequestHelper.QueryForm(Request, "parentId"), out parentId);
			Int32.TryParse(RequestHelper.QueryForm(Request, "fieldId"), out fieldId);

			using (var dataContext = new AlraNixDataContext())
			{
				// An unknown or 0 id creates a new option bound to fieldId; a parent is assigned
				// only to new options.
				var entry = dataContext.TaskTypeComboBoxes.FirstOrDefault(x => x.Id == id) ?? new TaskTypeComboBox
				{
					TaskTypeFieldId = fieldId
				};
				if (id == 0 && parentId > 0)
				{
					entry.ParentId = parentId;
				}
				entry.NameXml = LINQHelper.SetCurrentLanguageText(name, entry.NameXml);

				// A new child goes after the highest SortOrder in its parent's whole subtree (Path
				// prefix, parent excluded), so a subtree maximum of 4 gives 5. A top-level option
				// follows the highest top-level value, and the first option of a field gets 1.
				if (id == 0)
				{
					int sortOrder;
					if (dataContext.TaskTypeComboBoxes.Any(x => x.TaskTypeFieldId == fieldId))
					{
						var parent = dataContext.TaskTypeComboBoxes.FirstOrDefault(x => x.Id == parentId && x.TaskTypeFieldId == fieldId);
						if (parent != null)
						{
							var maxSortOrderItem = dataContext.TaskTypeComboBoxes
								.Where(x => x.Path.StartsWith(parent.Path) && x.Id != parentId).OrderByDescending(x => x.SortOrder)
								.FirstOrDefault();
							sortOrder = maxSortOrderItem != null ? maxSortOrderItem.SortOrder + 1 : 1;
						}
						else
						{
							var maxSortOrderItem = dataContext.TaskTypeComboBoxes
								.Where(x => x.TaskTypeFieldId == fieldId && x.ParentId == null).OrderByDescending(x => x.SortOrder)
								.FirstOrDefault();
							sortOrder = maxSortOrderItem != null ? maxSortOrderItem.SortOrder + 1 : 1;
						}
					}
					else
					{
						sortOrder = 1;
					}
					entry.SortOrder = sortOrder;
					dataContext.TaskTypeComboBoxes.Add(entry);
				}

				dataContext.SubmitChanges();
				// reload is true for new options so the client refreshes the list; entry.Id holds
				// the generated id after the submit.
				RenderJson(new
							   {
								   reload = id == 0,
								   id = entry.Id
							   });
			}
		}

		/// <summary>
		/// Выбрать значение по умолчанию
		/// </summary>
		[AllowedRole("edittasktypes")]
		public void DefaultComboValue()
		{
			var value = RequestHelper.QueryForm(Request, "id");
			int fieldId;
			Int32.TryParse(RequestHelper.QueryForm(Request, "fieldId"), out fieldId);
			using (var dataContext = new AlraNixDataContext())
			{
				var defaultValue = false;
				// First throws when the field does not exist.
				var field = dataContext.TaskTypeFields.First(x => x.Id == fieldId);
				// Works as a toggle: choosing the current default, an empty value or "0" clears
				// the default; with default "8" and value "8" the result is "" and defaultValue
				// false.
				if (!string.IsNullOrEmpty(field.DefaultValue) && field.DefaultValue.Equals(value) || string.IsNullOrEmpty(value) || value == "0")
				{
					field.DefaultValue = "";
				}
				else
				{
					defaultValue = true;
					field.DefaultValue = value;
				}

				dataContext.SubmitChanges();
				RenderJson(new
				{
					defaultValue = defaultValue
				});
			}
		}

		/// <summary>
		/// Удаление опции списка
		/// </summary>
		[AllowedRole("edittasktypes")]
		public void RemoveComboValue()
		{
			int id;
			int fieldId;
			Int32.TryParse(RequestHelper.QueryForm(Request, "fieldId"), out fieldId);
			Int32.TryParse(RequestHelper.QueryForm(Request, "id"), out id);
			using (var dataContext = new AlraNixDataContext())
			{
				// An option that does not belong to the given field ends the request with no
				// response body.
				var entry = dataContext.TaskTypeComboBoxes.FirstOrDefault(x => x.Id == id && x.TaskTypeFieldId == fieldId);
				if (entry == null)
					return;
				var field = dataContext.TaskTypeFields.First(x => x.Id == fieldId);

				// The option and every descendant sharing its Path prefix are archived rather than
				// deleted.
				var list = dataContext.TaskTypeComboBoxes.Where(x => x.Path.StartsWith(entry.Path));
				foreach (var item in list)
					item.IsArchive = true;
				dataContext.SubmitChanges();

				// The field's default is cleared once it no longer points to an active option.
				if (!dataContext.TaskTypeComboBoxes.Any(x => x.IsArchive != true && x.Id.ToString().Equals(field.DefaultValue)))
				{
					field.DefaultValue = "";
					dataContext.SubmitChanges();
				}
			}
		}

		/// <summary>
		/// Дочерние элементы
		/// </summary>
		public void GetChildCombo()
		{
			int parentId;
			int fieldId;
			Int32.TryParse(RequestHelper.QueryForm(Request, "fieldId"), out fieldId);

			Int32.TryParse(RequestHelper.QueryForm(Request, "parentId"), out parentId);
			using (var dataContext = new AlraNixDataContext())
			{
				// A missing parentId parses as 0. IsLast is true when the option has no child rows
				// at all.
				var model = TaskTypeComboBox.GetActuals(dataContext).Where(x => x.ParentId == parentId && x.TaskTypeFieldId == fieldId)
					.OrderBy(s => s.SortOrder)
					.Select(x => new
					{
						x.Id,
						x.Name,
						IsLast = !x.TaskTypeComboBoxes.Any()
					});
				RenderJson(model);
			}
		}
	}
}
