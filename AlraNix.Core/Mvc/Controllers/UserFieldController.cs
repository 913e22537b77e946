/*
 * Controller for user-defined fields, open only to the editusers role. EntityLoaded sets defaults
 * for a new field and fills view data for the popup form. BeforeSubmit cleans Parameters according
 * to field type, clears the name of unsafe markup and stores localized name and hint text.
 * AfterSubmit then rebuilds the field's per-role permissions from the posted form. Recache is set
 * by a property-change handler hooked up before initialization, and BeforeSubmit reads it. List
 * registers scripts and styles and can return only the table. A small value struct carries import
 * status counts.
 */
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Mvc.Controllers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using System;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editusers")]
    public class UserFieldController : EntityFieldTableController<UserField>
    {
        #region EntityFieldTableController

        /// <summary>
        /// Set when ShortName or Units changes; when set, BeforeSubmit commits pending changes
        /// before returning.
        /// </summary>
        protected bool Recache = false;

        protected override void BeforeEntityInitialized(AlraNixDataContext dc, UserField entity)
        {
            // Subscribing before initialization means later edits to ShortName or Units on this
            // entity can set Recache.
            entity.PropertyChanged += this.EntityPropertyChanged;
        }

        private void EntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name comparison ignores case, so "ShortName" and "SHORTNAME" both match.
            if (e.PropertyName.ToUpperInvariant() == "SHORTNAME" || e.PropertyName.ToUpperInvariant() == "UNITS")
            {
                this.Recache = true;
            }
        }

        protected override void EntityLoaded(AlraNixDataContext dc, UserField entity)
        {
            // An Id of 0 marks a field that has not been saved yet. It defaults to a string field
            // placed after all existing ones, e.g. 4 existing fields give SortOrder "5|0".
            if (entity.Id == 0)
            {
                entity.FieldTypeId = (int)FieldType.String;
                entity.SortOrder = (dc.UserFields.Count() + 1).ToString(CultureInfo.InvariantCulture) + "|0";
            }

            var options = UserField.Options;
            if (entity.FieldType != FieldType.ElementGroup)
            {
                // Option key "10" is kept only for element-group fields.
                options.Remove("10");
            }
            ViewData["options"] = options;

            ViewData["roles"] = dc.Roles.OrderBy(r => r.SortOrder).ToList();
            ViewData["UserFieldPermissions"] = dc.UserFieldPermissions.Where(x => x.FieldId == entity.Id).ToList();
            ViewData["timezoneid"] = Identity.TimeZoneId;
            ViewData["combolist"] = entity.UserFieldComboBox.OrderBy(p => p.SortOrder).ToList();
            LayoutPath = "~/views/layouts/popup.haml";
            RegisterScript("jquery.elastic.js");
            RegisterScript("fieldcombobox.js");
            RegisterStylesheet("fieldcombobox.css");

            base.EntityLoaded(dc, entity);
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, UserField entity)
        {

            if (entity.FieldType == FieldType.Select)
            {
                // For Select fields, leading commas are stripped. Regex.Split on "^,+" turns
                // ",,a,b" into ["", "a,b"], and Last yields "a,b".
                string parameters = this.Request.QueryForm("parametersSelect");
                if (!string.IsNullOrEmpty(parameters) && parameters.IndexOf(',') == 0)
                {
                    parameters = Regex.Split(parameters, "^,+").Last();
                }
                if (!string.IsNullOrEmpty(parameters))
                {
                    var resultingParameters = new StringBuilder(parameters);
                    // Line breaks are removed so the stored list is one line. An empty value
                    // leaves the existing Parameters unchanged.
                    resultingParameters.Replace("\n", "").Replace("\r", "");
                    entity.Parameters = resultingParameters.ToString();
                }
            }
            else if (entity.FieldType == FieldType.CustomHtml)
            {
                string parameters = this.Request.QueryForm("parametersHtml");
                if (!string.IsNullOrEmpty(parameters))
                {
                    entity.Parameters = parameters;
                }
            }
            else
            {
                // Field types other than Select and CustomHtml keep no parameters.
                entity.Parameters = null;
            }

            // The name is cleaned first so the localized NameXml is built from the cleaned text.
            entity.Name = XSSHelper.ClearXXS(entity.Name);

            entity.NameXml = LINQHelper.SetCurrentLanguageText(entity.Name, entity.NameXml);
            entity.HintXml = LINQHelper.SetCurrentLanguageText(entity.Hint, entity.HintXml);

            // DetectChanges must run before GetChangeSet so edits made above are counted.
            dc.DetectChanges(entity);

            if (this.Recache)
            {
                var changes = dc.GetChangeSet();
                if (changes.Updates.Count > 0 || changes.Inserts.Count > 0 || changes.Deletes.Count > 0)
                {
                    // SubmitChanges is called only when the change set holds at least one update,
                    // insert or delete.
                    dc.SubmitChanges();
                }
            }
        }

        protected override void AfterSubmit(AlraNixDataContext dc, UserField entity)
        {
            // A separate data context is used for permission rows. All rows for the field are
            // deleted and committed, then one row per role is inserted.
            using (var ndc = new AlraNixDataContext())
            {
                // Roles are loaded into an array up front, so the loop below does not query while
                // rows are being added.
                Role[] roles = ndc.Roles.ToArray();
                foreach (UserFieldPermission permission in ndc.UserFieldPermissions.Where(x => x.FieldId == entity.Id))
                {
                    ndc.UserFieldPermissions.Remove(permission);
                }
                ndc.SubmitChanges();

                foreach (Role i in roles)
                {
                    // A role is denied when its posted form value, keyed by the role id, is
                    // non-empty; when the value is missing, Deny is false.
                    bool deny = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "r_role_{0}".frmt(i.Id)));

                    ndc.UserFieldPermissions.Add(new UserFieldPermission { Deny = deny, RoleId = i.Id, FieldId = entity.Id });
                }
                ndc.SubmitChanges();
            }
            base.AfterSubmit(dc, entity);
        }

        public override void RegisterTableScripts()
        {
            this.RegisterScript("userfield/list.js");

            base.RegisterTableScripts();
        }


        /// <summary>
        /// Maps numeric field type ids to localized labels. Any id not listed returns an empty
        /// string.
        /// </summary>
        private static string GetFieldTypeName(int fieldTypeId)
        {
            switch (fieldTypeId)
            {
                case 3: return ResourceHelper.GeneralResource("Task.Date");
                case 4: return ResourceHelper.GeneralResource("Task.Checkbox");
                case 2: return ResourceHelper.GeneralResource("Common.Number");
                case 5: return ResourceHelper.GeneralResource("Task.Dropdown");
                case 1: return ResourceHelper.GeneralResource("Task.String");
                case 7: return ResourceHelper.GeneralResource("Task.Text");
                case 9: return ResourceHelper.GeneralResource("Task.CustomHtml");
                default: return "";
            }
        }

        public override void List()
        {
            this.RegisterScript("fieldcombobox.js");
            this.RegisterStylesheet("fieldcombobox.css");

            ((EntityListController<UserField, AlraNixDataContext>)this).RegisterFormScripts();
            base.RegisterScript("userdesignerfield/list.js");
            base.RegisterScript("designer.js");

            base.RegisterStylesheet("assettype/form.css");
            base.RegisterStylesheet("user/list.css");
            base.RegisterStylesheet("flick/jquery-ui.custom.min.css");

            // With reset=true, only the table template is rendered and no layout is used.
            if (Request.QueryForm("reset") == "true")
            {
                LayoutPath = "none";
                TemplatePath = "~/views/userfield/_table.haml";
            }

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Only non-system extensions are passed to the view.
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }

            base.List();
        }
        #endregion
    }

    /// <summary>
    /// Holds a display name, count, color and English name for one import status.
    /// </summary>
    public struct UserImportStatus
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

        public UserImportStatus(string name, int count, string color, string enName)
        {
            _name = name;
            _count = count;
            _color = color;
            _enName = enName;
        }
    }
}
