/*
 * Backs a form designer for field entities of type TField: it lists fields grouped into rows,
 * serves popup create and view forms, and handles ajax calls to reorder, move, delete and reset
 * fields. Layout is kept in SortOrder as "row|position", which EntityLoaded, List, SaveOrder,
 * GroupEditor and ResetSettings all write or parse. The PropertyChanged handler attached in
 * BeforeEntityInitialized sets Recache when the short name or units change, and BeforeSubmit reads
 * that flag. Deletion removes the chosen fields and their direct children, with the overridable
 * BeforeDelete hook running first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using SqlException = System.Data.Common.DbException;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Mvc.ViewHelpers;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace AlraNix.Mvc.Controllers 
{
    /// <summary>
    /// Политика дизайнера формы
    /// </summary>
    public class DesignerFieldController<TField, TFieldComboBox>: TableController<AlraNixDataContext,TField>
        where TField: class, IField<TFieldComboBox>, new()
        where TFieldComboBox:class, IFieldComboBox
    {
        #region fields
        /// <summary>
        /// Необходимо ли перезагружать все формы из которых был переход на поле
        /// </summary>
        protected bool Recache;
        /// <summary>
        /// Пары для Ajax запроса для выпадающего списка типа на поле
        /// </summary>
        protected NameValueCollection Options; 
        #endregion
        /// <summary>
        /// Редирект после сохранения
        /// </summary>
        public override void RedirectAfterSave(int entityId)
        {
            // After saving, the current view is rendered in place instead of redirecting, so the
            // popup form is shown again with the saved entity.
            RenderView();
        }

        /// <summary>
        /// The cast throws InvalidCastException unless TField implements INotifyPropertyChanged.
        /// The handler must be attached before any property changes, or Recache is never set.
        /// </summary>
        protected override void BeforeEntityInitialized(AlraNixDataContext dc, TField field)
        {
            ((INotifyPropertyChanged)field).PropertyChanged += EntityPropertyChanged;
        }

        private void EntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        	// Upper-casing makes the match case-insensitive, so "ShortName" and "units" both
        	// count. Nothing here resets Recache, so once true it stays true for this controller
        	// instance.
        	if(e.PropertyName.ToUpperInvariant()=="SHORTNAME" || e.PropertyName.ToUpperInvariant()=="UNITS") 
        		Recache=true;
        }
        /// <summary>
        /// Вызывается после загрузки сущности для заполнения необходимых данных в модели, которые нельзя указать при навигации
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, TField field)
        {
            // CustomFilter narrows the set, so the new row number counts only fields in the
            // filtered scope.
            var query = CustomFilter(dc, dc.Set<TField>());
            // Defaults apply only to unsaved entities; loaded fields keep their own type and
            // order.
            if (field.Id == 0)
            {
                field.FieldTypeId = (int)FieldType.String;
                string containerId = RequestHelper.QueryForm(Request, "ContainerId");
                if (!string.IsNullOrEmpty(containerId))
                {
                    // int.Parse throws FormatException if ContainerId is present but not numeric.
                    field.ContainerId = int.Parse(containerId);
                    // The new field goes on a new row after its siblings. For example, with 3
                    // fields already in the container, SortOrder becomes "4|0".
                    field.SortOrder = string.Format("{0}|0", query.Count(x => x.ContainerId == field.ContainerId) + 1);
                }
                else
                {
                    // Top-level fields are counted the same way; with 5 fields outside any
                    // container, SortOrder becomes "6|0".
                    field.SortOrder = string.Format("{0}|0", query.Count(x => !x.ContainerId.HasValue) + 1);
                }
            }
            
            if (field.FieldType == FieldType.ElementGroup)
            {
                // For a group field, the shared Options collection is emptied and given one
                // resource-labelled entry, so the type dropdown offers only the group type.
                Options.Clear();
                Options["10"] = ResourceHelper.GeneralResource("Asset.ElementGroup");
            }
            
            ViewData["options"] = Options;
            ViewData["roles"] = dc.Roles.ToList(); 
            // The popup layout is used unless the caller asked for no layout, as AjaxView does by
            // setting "none".
            if (LayoutPath != "none")
                LayoutPath = "~/views/layouts/popup.haml";
            ViewData["combolist"] = field.FieldCombBoxs.OrderBy(p=>p.SortOrder).ToList();
            // The combo box type name serves as both the table name and the controller name for
            // the combo box editor on the form.
            string fieldCombBoxName = typeof (TFieldComboBox).Name;
            ViewData["comboboxtablename"] = fieldCombBoxName;
            ViewData["comboboxcontrollername"] = fieldCombBoxName;
            RegisterScript("fieldcombobox.js");
            RegisterStylesheet("fieldcombobox.css");
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, TField field)
        {
            // Only Select and CustomHtml fields keep Parameters; every other type has them
            // cleared.
            if (field.FieldType == FieldType.Select)
            {
                string parameters = RequestHelper.QueryForm(Request, "parametersSelect");
                if (!string.IsNullOrEmpty(parameters) && parameters.IndexOf(',') == 0)
                {
                    // Leading commas are removed. For example, ",,a,b" splits into "" and "a,b",
                    // and Last() keeps "a,b".
                    parameters = Regex.Split(parameters, "^,+").Last();
                }
                // An empty value after trimming leaves the existing Parameters unchanged.
                if (!string.IsNullOrEmpty(parameters))
                {
                    StringBuilder sb = new StringBuilder(parameters);
                    // Line breaks are stripped, so "a,\r\nb" is stored as "a,b".
                    sb.Replace("\n", "").Replace("\r", "");
                    field.Parameters = sb.ToString();
                }
            }
            else if (field.FieldType == FieldType.CustomHtml)
            {
                string parameters = RequestHelper.QueryForm(Request, "parametersHtml");
                if (!string.IsNullOrEmpty(parameters))
                {
                    // Custom HTML is stored as sent, line breaks included.
                    field.Parameters = parameters;
                }
            }
            else field.Parameters = null;
            
        	// The edited Name and Hint are written back into their XML forms through
        	// SetCurrentLanguageText before the entity is saved.
        	field.NameXml = field.Name.SetCurrentLanguageText(field.NameXml);
        	field.HintXml = field.Hint.SetCurrentLanguageText(field.HintXml);
            
        	// Pending changes are committed early only when the short name or units changed. An
        	// empty change set skips the database round trip.
        	if (!Recache)
        		return;
            var cs = dc.GetChangeSet();
            if(cs.Updates.Count > 0 || cs.Inserts.Count > 0 || cs.Deletes.Count>0)
                dc.SubmitChanges();
        }

        protected override void AfterSubmit(AlraNixDataContext dc, TField field)
        {
            base.AfterSubmit(dc, field);           
        }
        
        protected override NameValueCollection FormatRow(object rawEntity)
        {
            NameValueCollection row = new NameValueCollection();
            foreach (Column column in VisibleColumns)
            {
                if (column.Id.ToUpperInvariant() == "ID")
                    row[column.Id] = column.Format ?? "{@" + column.Id + "}";
                else row[column.Id] = row[column.Id] = column.Format ?? "{@" + column.Id + "}";
            }
            foreach (Column column in SystemColumns)
            {
                row[column.Id] = column.Format ?? "{@" + column.Id + "}";
            }
            // If the primary key column is not visible, a placeholder for it is added so that
            // links can still use the row id.
            if (!String.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
                row[PrimaryKey] = "{@" + PrimaryKey  + "}";
            if (HasRowClass)
                row["RowClass"] = "{@RowClass}";
            // Cell links call the client-side editField function with the row id instead of
            // navigating away.
            TableRowFormatHelper.AddLinksToCell(row, VisibleColumns, ViewData, "", "onclick=\"return editField({0})\"");
            return row;
        }
        

        #region Registrators
        public override void RegisterTableScripts()
        {
            // list.js is registered before the base table scripts.
            RegisterScript("list.js");
            base.RegisterTableScripts();
        }
    	protected virtual string ListTemplatePath { get { return "~/views/_fielddesigner/list.haml"; } }
        #endregion
        #region actions

        /// <summary>
        /// Shows only top-level fields, bucketed by the row number in SortOrder.
        /// </summary>
        public override void List()
        {
            TemplatePath = ListTemplatePath;
            
            // The page layout applies only when no layout is set and the request has no "nolayout"
            // parameter.
            if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                LayoutPath = "~/views/layouts/page.haml";
            RegisterFormScripts();
            RegisterScript("designer.js");
            RegisterStylesheet("fielddesigner.css");
            RegisterTableScripts();
            RegisterStylesheet("flick/jquery-ui.custom.min.css");
            ViewData["options"] = Options;

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                var query = dc.Set<TField>()
                    .Where(x => !x.ContainerId.HasValue)
                    .OrderBy(tf => tf.SortOrder).AsQueryable();
                query = CustomFilter(dc, query);
                var fields = query.ToList();
                // The array is indexed by row number and sized to the largest row plus one. For
                // "1|0", "1|1" and "3|0" its length is 4: slot 1 holds two fields, slot 3 holds
                // one, and slots 0 and 2 stay null. Convert.ToInt32 throws on a non-numeric prefix
                // before the TryParse below runs.
                var baseList = new List<IField>[(fields.Any() ? fields.Max(tf => Convert.ToInt32(tf.SortOrder.Split('|').First())) : 0)+1];
                foreach (var tf in fields)
                {
                    int num;
                    if (int.TryParse(tf.SortOrder.Split('|').First(), out num))
                    {
                        // The first field in a row creates the row's list; later fields are
                        // appended in query order.
                        if (baseList.ElementAt(num) == null)
                            baseList[num] = new List<IField> { tf };
                        else
                            baseList.ElementAt(num).Add(tf);
                    }
                }
                ViewData["fields"] = baseList;
            }
            RenderView();
        }
        protected virtual string AjaxFormTemplatePath { get { return "~/views/_fielddesigner/ajaxform.haml"; } }
        /// <summary>
        /// Passes the requested field type and whether the "htmleditor" cookie is present to the
        /// form, then runs the base Create.
        /// </summary>
        public virtual void AjaxCreate()
        {
            ViewData["fieldtypeid"] = RequestHelper.QueryForm(Request, "fieldtypeid");
            TemplatePath = AjaxFormTemplatePath;
            ViewData["htmleditor"] = Request.Cookies.Keys.Contains("htmleditor");
            Create();
        }
        
        /// <summary>
        /// Renders the edit form with no layout, so EntityLoaded keeps "none" and does not switch
        /// to the popup layout.
        /// </summary>
        public void AjaxView(string id)
        {
            TemplatePath = AjaxFormTemplatePath;
            LayoutPath = "none";
            ViewData["htmleditor"] = Request.Cookies.Keys.Contains("htmleditor");
            View(id);            
        }
        #endregion
        #region ajax actions
        /// <summary>
        /// The JSON "ids" value is an array of rows; row numbers start at 1 and positions at 0. For
        /// [[5,7],[null,9]], field 5 gets "1|0", field 7 gets "1|1" and field 9 gets "2|0". Nulls
        /// are skipped without using up a position, but an id with no matching field still does.
        /// </summary>
        public void SaveOrder()
        {
            // Without "ids", the action returns without rendering any response.
            if (RequestHelper.QueryForm(Request, "ids") == null)
                return;
            int?[][] ids = JsonConvert.DeserializeObject<int?[][]>(RequestHelper.QueryForm(Request, "ids"));
            int i = 1;
            try
            {
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    foreach (int?[] gr in ids)
                    {
                        int j = 0;
                        foreach (int? id in gr.Where(x => x != null))
                        {
                            int i3 = i;
                            int i4 = j;
                            TField f = dc.Set<TField>().SingleOrDefault(p => p.Id == id);
                            if (f != null)
                                f.SortOrder = string.Format("{0}|{1}", i3, i4);
                            j++;
                        }
                        i++;
                    }
                    // All new orders are committed in one SubmitChanges. Any failure, including
                    // bad JSON, is returned as an error AJAXResult.
                    dc.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
                return;
            }
            RenderJson(new AJAXResult());
        }

        public void MoveExistsField()
        {
            int tempInt;
            // A missing, non-numeric or non-positive containerId leaves tempInt at 0 or below,
            // which moves the field to the top level.
            int.TryParse(RequestHelper.QueryForm(Request, "containerId"), out tempInt);
            int? containerId = (tempInt > 0 ? (int?)tempInt : null);
            // int.Parse throws if targetId is missing or not numeric.
            int targetId = int.Parse(RequestHelper.QueryForm(Request, "targetId"));
            string containerPath = RequestHelper.QueryForm(Request, "containerPath");
            string targetPath = RequestHelper.QueryForm(Request, "targetPath");
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                TField field = dc.Set<TField>().FirstOrDefault(p=>p.Id.Equals(targetId));
                TField container = dc.Set<TField>().FirstOrDefault(p=>p.Id.Equals(containerId));
                // When a group is moved and the container path begins with the group's own path,
                // the container is first moved up to the group's parent. This keeps the group and
                // its new container from containing each other.
                if (field.FieldType == FieldType.ElementGroup && containerPath.StartsWith(targetPath))
                {
                    container.ContainerId = field.ContainerId;
                }
                field.ContainerId = containerId;
                dc.SubmitChanges();
                RenderJson(new AJAXResult());
            }
        }

        public void DeleteGroup()
        {
            // The "ids[]" key is the form name the client uses for the id array; without it,
            // nothing is done or rendered.
            if (!RequestHelper.AllKeys(Request).Contains("ids[]")) 
                return;
            int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                var table = dc.Set<TField>();
                // BeforeDelete runs before any removal, so overrides can work on fields that still
                // exist.
                BeforeDelete(table, ids);
                // Only direct children of the given ids are removed, not deeper descendants. The
                // fields themselves are removed next.
                table.RemoveRange(table.Where(atf => ids.Contains(atf.ContainerId.Value)));
                table.RemoveRange(table.Where(atf => ids.Contains(atf.Id)));
                dc.SubmitChanges();
            }
        }

        /// <summary>
        /// Действия перед удалением в базе
        /// </summary>
        /// <param name="fieldsTable">Таблица полей</param>
        /// <param name="ids">Идентификаторы уаляемых полей</param>
        protected virtual void BeforeDelete(DbSet<TField> fieldsTable, int[] ids)
        {

        }
        /// <summary>
        /// Действия при удалении сущности
        /// </summary>
        public override void Delete()
        {
            // Deletes one or several fields and reports the outcome as JSON when the request has
            // "json", or by re-rendering the list otherwise.
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                try
                {
                    if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                        throw new ArgumentException("Подразумевался Список на удаление");
                    int[] ids;
                    // A comma after the first character means a list, so "3,5" gives [3,5]. A
                    // single value such as "7" is parsed alone, and "abc" raises an
                    // ArgumentException that is caught below.
                    if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
                    {
                        ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                    }
                    else
                    {
                        ids = new int[1];
                        if (!int.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]))
                            throw new ArgumentException("Некорректный идентификатор");
                    }
                    var table = dc.Set<TField>();
                    BeforeDelete(table, ids);
                    table.RemoveRange(table.Where(atf => ids.Contains(atf.ContainerId.Value)));
                    table.RemoveRange(table.Where(atf=>ids.Contains(atf.Id)));

                    // Changes are submitted only when at least one delete is pending.
                    if (dc.GetChangeSet().Deletes.Count > 0)
                        dc.SubmitChanges();
                }
                catch (SqlException ex)
                {
                    // Database errors are wrapped through SqlExceptionHelper; the SqlException
                    // alias here refers to DbException.
                    Exception exception = SqlExceptionHelper.WrapException(ex);
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(exception));
                        return;
                    }
                    // Outside JSON requests, the error is collected in ViewData and shown when the
                    // list re-renders below.
                    ViewData.Exceptions.Add(exception);
                }
                catch (DbUpdateException ex)
                {
                    Exception exception = SqlExceptionHelper.WrapException(ex);
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(exception));
                        return;
                    }
                    ViewData.Exceptions.Add(exception);
                }
                catch (Exception ex)
                {
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    ViewData.Exceptions.Add(ex);
                }
                // A JSON request gets back the raw "id" string it sent.
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    AJAXResult result = new AJAXResult
                                            {
                                                Id = RequestHelper.QueryForm(Request, "id")
                                            };
                    RenderJson(result);
                    return;
                }
                // Non-JSON requests see the refreshed list, including any collected errors.
                List();
            }
        }

        /// <summary>
        /// Сброс настроек расположения и оформления полей
        /// </summary>
        public void ResetSettings()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Fields are reset in the order CustomFilter returns them, not by their current
                // SortOrder.
                List<TField> fields = CustomFilter(dc, dc.Set<TField>().AsQueryable()).ToList();
                List<int> del = new List<int>();
                int position = 0;
                foreach (TField field in fields)
                {
                    // Custom HTML fields are deleted rather than reset.
                    if (field.FieldTypeId == (int)FieldType.CustomHtml)
                    {
                        del.Add(field.Id);
                        continue;
                    }
                    field.StyleXml = new XElement("style");
                    // Each remaining field gets its own row with an empty position part: "0|",
                    // "1|", and so on.
                    field.SortOrder = string.Format("{0}|", position++);
                }
                dc.Set<TField>().RemoveRange(fields.Where(atf => del.Contains(atf.Id)));
                dc.SubmitChanges();
            }
        }
        #endregion
        #region Служебные методы
        /// <summary>
        /// Путь до представления редактора группы
        /// </summary>
    	protected virtual string GroupEditorTemplatePath
    	{
    		get { return "~/views/_fielddesigner/groupeditor.haml"; }
    	}

		/// <summary>
		/// Действие вывода редактора списка полей для группы
		/// </summary>
		/// <param name="rawGroupId">Идентификатор поля - группы, список полей которого нужно отредактировать</param>
    	public void GroupEditor(string rawGroupId)
    	{
			// int.Parse throws FormatException if the group id is not numeric.
			int groupId = int.Parse(rawGroupId);
    		TemplatePath = GroupEditorTemplatePath;
    		if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
				LayoutPath = "~/views/layouts/page.haml";
    		RegisterFormScripts();
    		RegisterScript("designer.js");
    		RegisterStylesheet("fielddesigner.css");
    		RegisterTableScripts();
    		RegisterStylesheet("flick/jquery-ui.custom.min.css");
			RegisterScript("jquery.treegrid.min.js");
			RegisterStylesheet("jquery.treegrid.css");
			ViewData["options"] = Options;
    		
    		using (AlraNixDataContext dc = new AlraNixDataContext())
    		{
    			// group is null when the id does not belong to an element group, but the query
    			// below still loads fields whose ContainerId is that id.
    			TField group = dc.Set<TField>().FirstOrDefault(x => x.Id == groupId && x.FieldTypeId == (int)FieldType.ElementGroup);
				// Unlike List, this query does not apply CustomFilter.
				var query = dc.Set<TField>().Where(x => x.ContainerId == groupId).OrderBy(tf => tf.SortOrder).AsQueryable();
    			var fields = query.ToList();
    			// Fields are bucketed by row exactly as in List. For example, child rows "2|0" and
    			// "2|1" share slot 2 of a length-3 array.
    			var baseList = new List<IField>[(fields.Any() ? fields.Max(tf => Convert.ToInt32(tf.SortOrder.Split('|').First())) : 0) + 1];
    			foreach (var tf in fields)
    			{
    				int num;
    				if (int.TryParse(tf.SortOrder.Split('|').First(), out num))
    				{
    					if (baseList.ElementAt(num) == null)
    						baseList[num] = new List<IField> { tf };
    					else
    						baseList.ElementAt(num).Add(tf);
    				}
    			}
    			ViewData["fields"] = baseList;
    			ViewData["group"] = group;
    		}
    		RenderView();
    	}

        #endregion
    }
}
