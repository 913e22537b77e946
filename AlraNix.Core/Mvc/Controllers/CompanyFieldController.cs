/*
 * Edits company field definitions through hooks that the base entity-table controller calls around
 * loading, saving, listing and deleting. For a loaded field it sets defaults when the record is
 * new and fills ViewData for the popup form. Before saving, it normalises Parameters according to
 * the field type, and it flushes pending changes early when ShortName or Units changed. After
 * saving, it rewrites the field's per-role permission rows in a separate data context. Deletion is
 * refused for any field that has a CustomFieldId.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Security;


namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editsettings")]
	public class CompanyFieldController : EntityFieldTableController<CompanyField>
	{
        /// <summary>
        /// Set to true by EntityPropertyChanged when ShortName or Units changes; BeforeSubmit reads
        /// it to decide whether to submit pending changes early.
        /// </summary>
        protected bool Recache;
		public CompanyFieldController()
		{
		}

        protected override void BeforeEntityInitialized(AlraNixDataContext dc, CompanyField entity)
        {
            // Subscribing here routes later property changes on this entity to
            // EntityPropertyChanged, which is how Recache gets set.
            entity.PropertyChanged += EntityPropertyChanged;
        }

        private void EntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both sides are upper-cased with the invariant culture, so the match ignores case;
            // for example "ShortName" becomes "SHORTNAME" and matches.
            if (e.PropertyName.ToUpperInvariant() == "SHORTNAME" || e.PropertyName.ToUpperInvariant() == "UNITS")
            {
                Recache = true;
            }
        }

        protected override void EntityLoaded(AlraNixDataContext dc, CompanyField entity)
        {
            // An Id of 0 marks a record not yet stored, which receives a String type and a sort
            // order placed after the existing fields.
            if (entity.Id == 0)
            {
                entity.FieldTypeId = (int)FieldType.String;
                // With four existing company fields, Count() + 1 gives 5, so SortOrder becomes
                // "5|0".
                entity.SortOrder = string.Format("{0}|0", (dc.CompanyFields.Count() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            NameValueCollection options = CompanyField.Options;
            // Option key "10" stays in the list only when the field is already an ElementGroup.
            if(entity.FieldType != FieldType.ElementGroup)
            {
                options.Remove("10");
            }
            ViewData["options"] = options;
            ViewData["roles"] = dc.Roles.OrderBy(r => r.SortOrder).ToList();            
            ViewData["CompanyFieldPermissions"] = dc.CompanyFieldPermissions.Where(x => x.FieldId == entity.Id).ToList();
            ViewData["timezoneid"] = Identity.TimeZoneId;
            ViewData["combolist"] = entity.CompanyFieldComboBox.OrderBy(p => p.SortOrder).ToList();
            LayoutPath = "~/views/layouts/popup.haml";
            RegisterScript("jquery.elastic.js");
            RegisterScript("fieldcombobox.js");
            RegisterStylesheet("fieldcombobox.css");
            
			// The base hook runs after the ViewData, layout and scripts above have been set.
			base.EntityLoaded(dc, entity);
        }
        
        protected override void BeforeSubmit(AlraNixDataContext dc, CompanyField entity)
        {
            if (entity.FieldType == FieldType.Select)
            {
                var cbvalues = RequestHelper.QueryForm(Request, "parametersSelect");
                if (!string.IsNullOrEmpty(cbvalues))
                {

                    // A comma at index 0 means the value has leading commas to strip.
                    if (cbvalues.IndexOf(',') == 0)
                    {
                        // The pattern anchors at the start, so splitting ",,a,b" gives "" and
                        // "a,b", and Last() keeps "a,b".
                        cbvalues = Regex.Split(cbvalues, "^,+").Last();
                    }
                    // Checked again because the remainder can be empty, for example ",,," becomes
                    // "".
                    if (!string.IsNullOrEmpty(cbvalues))
                    {
                        var sb = new StringBuilder(cbvalues);
                        // Line breaks are removed so the stored option list stays on a single
                        // line.
                        sb.Replace("\n", "").Replace("\r", "");
                        entity.Parameters = sb.ToString();
                    }
                }
            }
            else if(entity.FieldType == FieldType.CustomHtml)
            {
                var html = RequestHelper.QueryForm(Request, "parametersHtml");
                // An empty HTML value leaves the existing Parameters unchanged.
                if (!string.IsNullOrEmpty(html))
                {
                    entity.Parameters = html;
                }
            }
            else
            {
                // Field types other than Select and CustomHtml store no parameters.
                entity.Parameters = null;
            }
            entity.Name = XSSHelper.ClearXXS(entity.Name);
            // Uses the Name cleaned on the line above, so the current-language entry in NameXml
            // gets the cleaned text.
            entity.NameXml = LINQHelper.SetCurrentLanguageText(entity.Name, entity.NameXml);
            entity.HintXml = LINQHelper.SetCurrentLanguageText(entity.Hint, entity.HintXml);
            // DetectChanges runs before the change set is read, so changes made through the
            // properties above are counted.
            dc.DetectChanges(entity);
            if (Recache)
            {
                var changeSet = dc.GetChangeSet();
                // Submits only when the change set holds at least one insert, update or delete.
                if (changeSet.Updates.Count > 0 || changeSet.Inserts.Count > 0 || changeSet.Deletes.Count > 0)
                {
                    dc.SubmitChanges();
                }
            }
            
        }

        protected override void AfterSubmit(AlraNixDataContext dc, CompanyField entity)
        {
            // A separate context is used so the permission rewrite is submitted on its own, apart
            // from dc.
            using (var lcontext = new AlraNixDataContext())
            {
                var roles = lcontext.Roles.ToArray();
                foreach (var cfp in lcontext.CompanyFieldPermissions.Where(x => x.FieldId == entity.Id))
                {
                    lcontext.CompanyFieldPermissions.Remove(cfp);
                }
                // The old rows are deleted and submitted before the new rows are added.
                lcontext.SubmitChanges();
                foreach (var role in roles)
                {                   
                    // A non-empty form value "r_role_{Id}" sets Deny for that role. Every role
                    // gets a row whether or not its value is present.
                    bool ChkVal = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, string.Format("r_role_{0}", role.Id)));
                    var cfp = new CompanyFieldPermission() {Deny = ChkVal, RoleId = role.Id, FieldId = entity.Id};
                    lcontext.CompanyFieldPermissions.Add(cfp);
                }
                lcontext.SubmitChanges();
            }
            base.AfterSubmit(dc, entity);
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // Fields with a CustomFieldId are the same ones Delete refuses to remove.
            ViewData["disabledCheckboxes"] = dc.CompanyFields.Where(cf => cf.CustomFieldId.HasValue)
                .Select(cf => cf.Id).ToList();
        }
        
        public override void RegisterTableScripts()
        {
            RegisterScript("companyfield/list.js");
            base.RegisterTableScripts();
        }

		/// <summary>
		/// Maps a numeric field type id to a localized label. Ids without a case, such as 6 or 8,
		/// return an empty string.
		/// </summary>
		private static string GetFieldTypeName(int fieldTypeId) {
			switch (fieldTypeId) {
				case 3:
					return ResourceHelper.GeneralResource("Task.Date");
				case 4:
					return ResourceHelper.GeneralResource("Task.Checkbox");
				case 2:
					return ResourceHelper.GeneralResource("Common.Number");
				case 5:
					return ResourceHelper.GeneralResource("Task.Dropdown");
				case 1:
					return ResourceHelper.GeneralResource("Task.String");
				case 7:
					return ResourceHelper.GeneralResource("Task.Text");
                case 9:
                    return ResourceHelper.GeneralResource("Task.CustomHtml");

				default:
					return "";

			}
		}
        
        public override void List()
        {
			RegisterScript("fieldcombobox.js");
			RegisterStylesheet("fieldcombobox.css");
            RegisterFormScripts();
            RegisterScript("companydesignerfield/list.js");
            RegisterScript("designer.js");
            RegisterStylesheet("assettype/form.css");
            RegisterStylesheet("user/list.css");
            RegisterStylesheet("flick/jquery-ui.custom.min.css");
            // With reset=true only the table partial is rendered, without a layout.
            if (RequestHelper.QueryForm(Request, "reset") == "true")
            {
                LayoutPath = "none";
                TemplatePath = "~/views/companyfield/_table.haml";
            }
            TablePartialTemplatePath = "~/views/companyfield/_table.haml";
            using (var context = new AlraNixDataContext())
            {
                // не показываем сервисные расширения, они предназначены для технических целей
                ViewData["extensions"] = context.Extensions.Where(e => e.System == false).ToArray();
            }
            base.List();
        }

        public override void Delete()
        {
            using (var dc = new AlraNixDataContext())
            {
                try
                {
                    int[] ids;
                    if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                    {
                        throw new ArgumentException("Идентификатор записи не передан");
                    }
                    var id = RequestHelper.QueryForm(Request, "id");
                    // A comma after the first character, as in "3,7", is parsed as a list. A value
                    // like "5" goes to TryParse, and a leading comma as in ",5" fails there.
                    if (id.IndexOf(',') > 0)
                    {
                        ids = RequestHelper.GetIdsFromString(id);
                    }
                    else
                    {
                        ids = new int[1];
                        if (!int.TryParse(id, out ids[0]))
                        {
                            throw new ArgumentException("Неправильный идентификатор");
                        }
                    }

                    // A single standard field among the ids rejects the whole request before any
                    // deletion happens.
                    if (dc.CompanyFields.Any(cf => ids.Contains(cf.Id) && cf.CustomFieldId.HasValue))
                    {
                        throw new ArgumentException("Нельзя удалить стандартное поле");
                    }
                    
                    base.Delete();
                }
                catch(Exception err)
                {
                    // JSON requests receive the exception as an AJAXResult and return at once.
                    if(!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(err));
                        return;
                    }
                    // Non-JSON requests keep the error in ViewData and fall through to List().
                    ViewData.Exceptions.Add(err);
                
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        var result = new AJAXResult {Id = RequestHelper.QueryForm(Request, "id")};
                        RenderJson(result);
                    }
                    else
                        List();
                }
            }
		}

    }

    /// <summary>
    /// Value type holding a status name, count, colour and English name. The constructor sets all
    /// four backing fields.
    /// </summary>
    public struct CompanyImportStatus
    {
        private string _name;
        private int _count;
        private string _color;
        private string _enName;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public string Color
        {
            get { return _color; }
            set { _color = value; }
        }

        public string EnName
        {
            get { return _enName; }
            set { _enName = value; }
        }

        public CompanyImportStatus(string name, int count, string color, string enName)
        {
            _name = name;
            _count = count;
            _color = color;
            _enName = enName;
        }
    }
}
