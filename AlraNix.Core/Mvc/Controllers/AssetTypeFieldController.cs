/*
 * Handles editing of asset type fields (the per-type field definitions) for users with the
 * "editassets" role on the "SaaSPlus" tariff. Actions set template and layout paths and delegate
 * to the base table controller. The overridden hooks restrict listing to one asset type, fill
 * defaults for new fields and normalise Parameters before saving. Create(string) and AjaxCreate
 * store AssetTypeId, which Create() checks and EntityLoaded copies onto new records. A
 * PropertyChanged subscription sets Recache, and BeforeSubmit then regenerates names and search
 * strings of every asset of that type. The file also holds two plain classes describing
 * knowledge-base folder members.
 */
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Mvc.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole(new [] { "editassets" })]
    [AllowedTariff("SaaSPlus")]
    public class AssetTypeFieldController : EntityFieldTableController<AssetTypeField>
    {
        // Parsed from the request by Create(string) and AjaxCreate; zero means no type was given.
        protected int AssetTypeId;
        // Set by EntityPropertyChanged when a property that affects asset names changes;
        // BeforeSubmit reads it to decide whether assets must be regenerated.
        protected bool Recache;

        public void FieldProperties(string fid)
        {
            TemplatePath = "~/views/assettypefield/fieldproperties.haml";
            LayoutPath = "none";
            View(fid);
        }

        /// <summary>
        /// Если в параметрах HTTP-запроса был 'nolayout' = true, то возвращаем только таблицу
        /// </summary>
        public override void List()
        {
            LayoutPath = "none";
            if (RequestHelper.QueryForm(Request, "nolayout") == "true")
            {
                TemplatePath = "~/views/assettypefield/_table.haml";
            }

            base.List();
        }

        // Renders the list template without a layout by calling ProcessTable directly instead of
        // List, with the action key set to the current action.
        public void ReadOnly()
        {
            RegisterScript("table.js");
            ActionKey = Action;
            LayoutPath = "none";
            TemplatePath = "~/views/assettypefield/list.haml";
            ProcessTable();
        }

        public void Create(string assettypeid)
        {
            // TryParse writes 0 for a missing or non-numeric value, so the override below then
            // throws.
            int.TryParse(assettypeid, out AssetTypeId);
            Create();
        }
        
        public override void Create()
        {
            // Any path into Create() without a prior parse sees the field's default of 0 and fails
            // here.
            if (AssetTypeId == 0)
            {
                throw new ArgumentException(ResourceHelper.GeneralResource("Asset.TypeIdUndefined"));
            }

            base.Create();
        }

        public void AjaxCreate(string assettypeid)
        {
            int.TryParse(assettypeid, out AssetTypeId);
            // The field type id is passed to the view unchecked; the htmleditor flag is true
            // whenever the cookie exists, whatever its value.
            ViewData["fieldtypeid"] = RequestHelper.QueryForm(Request, "fieldtypeid");
            TemplatePath = "~/views/assettypefield/ajaxform.haml";
            LayoutPath = "none";
            ViewData["htmleditor"] = Request.Cookies.Keys.Contains("htmleditor");
            Create();
        }

        public void AjaxView(string assettypeid)
        {
            TemplatePath = "~/views/assettypefield/ajaxform.haml";
            LayoutPath = "none";
            ViewData["htmleditor"] = Request.Cookies.Keys.Contains("htmleditor");
            View(assettypeid);
        }

        protected override IQueryable<AssetTypeField> CustomFilter(AlraNixDataContext dc, IQueryable<AssetTypeField> query)
        {
            int assetTypeId;
            // A missing or non-numeric "tb_assettypeid" state value parses to 0.
            int.TryParse(State["tb_assettypeid"], out assetTypeId);
            if (assetTypeId == 0)
            {
                // Returns a query that yields no rows instead of listing fields of all types.
                return query.Where(q => false);
            }

            // First throws if no asset type has this id.
            ViewData["assetType"] = dc.AssetTypes.First(t => t.Id == assetTypeId);
            return query.Where(q => q.TypeId == assetTypeId);
        }

        protected override void BeforeEntityInitialized(AlraNixDataContext dc, AssetTypeField entity)
        {
            // From here on the handler watches changes made to the entity.
            entity.PropertyChanged += EntityPropertyChanged;
        }

        private void EntityPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The comparison ignores case, so "ShowInList" and "showinlist" both count.
            if (e.PropertyName.ToUpperInvariant() == "SHOWINLIST" || e.PropertyName.ToUpperInvariant() == "SHORTNAME" || e.PropertyName.ToUpperInvariant() == "UNITS")
            {
                Recache = true;
            }
        }
        
        protected override void EntityLoaded(AlraNixDataContext dc, AssetTypeField entity)
        {
            //установка настроек новой записи

            if (entity.Id == 0)
            {
                // Id 0 marks a record not yet saved; only such records get defaults.
                entity.TypeId = AssetTypeId;
                entity.FieldTypeId = (int)FieldType.String;
                entity.ShowInList = true;
                // SortOrder has the form "group|position"; for a type that already has 4 fields
                // the next assignment yields "5|0".
                entity.SortOrder = "1";

                //генерация sort_order
                entity.SortOrder = string.Format("{0}|0", (dc.AssetTypeFields.Count(atf => atf.TypeId == AssetTypeId) + 1).ToString(CultureInfo.InvariantCulture));
            }

            ViewData["options"] = AssetTypeField.FileTypesValues;
            // Ajax actions keep "none"; other requests are shown in the popup layout.
            if (LayoutPath != "none")
            {
                LayoutPath = "~/views/layouts/popup.haml";
            }

            // Only non-archived combo box options are offered, ordered by their sort order.
            ViewData["combolist"] = entity.AssetTypeFieldComboBox.Where(p => !p.IsArchive).OrderBy(p => p.SortOrder).ToList();
            RegisterScript("fieldcombobox.js");
            RegisterStylesheet("fieldcombobox.css");
            base.EntityLoaded(dc, entity);
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, AssetTypeField entity)
        {
            if (entity.FieldType == FieldType.Select)
            {
                //парсим строки параметров
                string parametersSelect = RequestHelper.QueryForm(Request, "parametersSelect");
                // Leading commas are dropped: ",,a,b" splits on "^,+" into "" and "a,b", and Last
                // keeps "a,b".
                if (!string.IsNullOrEmpty(parametersSelect) && parametersSelect.IndexOf(',') == 0) {
                    parametersSelect = Regex.Split(parametersSelect, "^,+").Last();
                }
                // An empty value leaves the stored Parameters unchanged.
                if (!string.IsNullOrEmpty(parametersSelect))
                {
                    var bootstrapParams = new StringBuilder(parametersSelect);
                    // Line breaks are removed so the option list is stored on one line.
                    bootstrapParams.Replace("\n", "").Replace("\r", "");
                    entity.Parameters = bootstrapParams.ToString();
                 }
            }
            else if(entity.FieldType == FieldType.CustomHtml)
            {
                string parametersHtml = RequestHelper.QueryForm(Request, "parametersHtml");
                // As with Select, an empty value keeps the previous Parameters.
                if (!string.IsNullOrEmpty(parametersHtml)) {
                   entity.Parameters = parametersHtml;
                }
            }
            else
            {
                // Parameters are cleared for field types that take none.
                entity.Parameters = null;
            }
            dc.DetectChanges(entity);

            // Without a change to ShowInList, ShortName or Units, saving is left to the caller.
            if (!Recache)
            {
                return;
            }

            var changes = dc.GetChangeSet();
            // The field is saved first so the regenerated names below read its new values.
            if (changes.Updates.Count > 0 || changes.Inserts.Count > 0 || changes.Deletes.Count > 0)
            {
                dc.SubmitChanges();
            }
            else
            {
                return;
            }

            int type = entity.TypeId;
            // Ids are loaded first, ordered by Path, and each asset is loaded, updated and
            // submitted one at a time.
            var ids = dc.Assets.Where(x => x.TypeId == type).OrderBy(x => x.Path).Select(x => new int?(x.Id)).ToArray();
            for (int i = 0; i < ids.Length; i++)
            {
                int aId = ids[i].Value;
                var asset = dc.Assets.First(x => x.Id == aId);
                asset.Name = asset.GenerateName(Identity.TimeZoneId);
                asset.SearchString = asset.GenerateSearchString(Identity.TimeZoneId);
                dc.SubmitChanges();
            }
        }

        public void SaveOrder()
        {
            if (RequestHelper.QueryForm(Request, "ids") == null)
            {
                return;
            }

            // "ids" is a JSON array of groups: [[3,7],[5]] gives field 3 "1|0", field 7 "1|1" and
            // field 5 "2|0".
            int?[][] ids = JsonConvert.DeserializeObject<int?[][]>(RequestHelper.QueryForm(Request, "ids"));
            int num = 1;
            try
            {
                using (AlraNixDataContext context = new AlraNixDataContext())
                {
                    foreach (int?[] group in ids)
                    {
                        int position = 0;
                        // Null entries are skipped and take no position; ids not found in the
                        // database still advance the position.
                        foreach (int? i in group.Where(x => x.HasValue))
                        {
                            AssetTypeField assetTypeField = context.AssetTypeFields.SingleOrDefault(f => f.Id == i);
                            if (assetTypeField != null)
                            {
                                assetTypeField.SortOrder = $"{num}|{position}";
                            }
                            position++;
                        }
                        num++;
                    }
                    context.SubmitChanges();
                    // Only assets whose type has a field listed in the first group are
                    // regenerated, longest Path first.
                    foreach (Asset item in
                   from z in context.Assets.Where(
                        x => x.AssetType.AssetTypeFields.Any(y => ids[0].Contains(y.Id)))
                    orderby z.Path.Length descending
                    select z)
                    {
                        item.Name = item.GenerateName(Identity.TimeZoneId);
                        // Unlike GenerateName, the search string here is built without the user's
                        // time zone.
                        item.SearchString = item.GenerateSearchString();
                        context.SubmitChanges();
                    }
                }
            }
            catch (Exception exception)
            {
                // After an error only the JSON error result is rendered.
                RenderJson(new AJAXResult(exception));
                return;
            }

            RenderJson(new AJAXResult());
        }
    }
    /// <summary>
    /// Describes one member of a knowledge-base folder together with the permission it holds.
    /// </summary>
    public class KBFolderMember
    {
        public string MemberName { get; set; }
        public Type MemberType { get; set; }
        public string PermissionName { get; set; }
        public int PermissionId { get; set; }

        /// <summary>
        /// Finds the knowledge-base permission whose Russian name matches and returns a new
        /// Permission carrying its Russian and English names, or null when none matches;
        /// SingleOrDefault throws if more than one matches.
        /// </summary>
        public AlraNix.Domain.Models.Permission getPermissionByName(string Name)
        {
            using (var dc = new AlraNixDataContext())
            {
                var result = dc.KBPermissions.SingleOrDefault(p => p.NameRU == Name);
                if (result?.NameRU != null)
                {
                    var po = new AlraNix.Domain.Models.Permission
                    {
                        NameEN = result.NameEN,
                        NameRU = result.NameRU
                    };
                    return po;
                }
            }

            return null;
        }

    }

    /// <summary>
    /// Groups folder members under a name and image, with the action used to add a permission.
    /// </summary>
    public class KBFolderMemberGroup
    {
        public IEnumerable<KBFolderMember> Members { get; set; }
        public string Name { get; set; }
        public string ImagePath { get; set; }
        public string AddPermissionAction { get; set; }
    }

}
