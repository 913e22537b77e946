/*
 * Serves the asset table: the list, report, per-user, per-company and selection views, the
 * single-asset form, and the bulk edit, check and delete endpoints. Every table action ends in
 * ProcessTable, which runs the base-class pipeline in a fixed order: state and init, columns,
 * filter conditions, then CustomFilter, FilterRows, Search, Order and PaginateAsset. It then turns
 * the page into view models and data rows. Form actions use the base hooks
 * BeforeEntityInitialized, EntityLoaded, BeforeSubmit and AfterSubmit, which hand state to each
 * other through the oldOwnerId and UpdateHistory fields. CustomFilter fills _queryForCount in task
 * selection mode, and PaginateAsset counts from it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using System.Linq;
using System.Security.Claims;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Mvc.ViewHelpers;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using AlraNix.Domain;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.State;
using AlraNix.Domain.Helpers;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editassets", "viewassets", "edittaskassets", "createtaskassets", "viewreports")]
    [AllowedTariff("SaaSPlus")]
    public class AssetTableController : TableController<AlraNixDataContext, Domain.Models.Asset>
    {
        /// <summary>
        /// Set by BeforeSubmit when the change set holds an insert or an update, then read and
        /// cleared by AfterSubmit. AfterSubmit copies the attached file into the newest history
        /// record only when the submit really changed something.
        /// </summary>
        protected bool UpdateHistory;

        /// <summary>
        /// Assigned only in CustomFilter's TASK selection mode and otherwise left as it was.
        /// PaginateAsset counts distinct Ids from it instead of from the page query, but only when
        /// the action is select and the mode is TASK.
        /// </summary>
        private IQueryable<Domain.Models.Asset> _queryForCount;

        /// <summary>
        /// Any non-empty popup parameter switches to the popup layout. The template and stylesheet
        /// must be set before base.View runs, because that call loads the entity and renders.
        /// </summary>
        public override void View(string entityid)
        {
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")))
            {
                // The popup flag in ViewData lets the form template drop page-level navigation,
                // alongside the layout change.
                LayoutPath = "~/views/layouts/popup.haml";
                ViewData["popup"] = true;
            }

            TemplatePath = "~/views/asset/form.haml";
            RegisterStylesheet("asset/form.css");
            base.View(entityid);
        }

        public override void List()
        {
            List(string.Empty);
        }

        /// <summary>
        /// The message must not be null because its Length is read; the parameterless List passes
        /// an empty string. A non-empty message is handed to the view as the failed-operations
        /// text.
        /// </summary>
        public void List(string operationFailedMessage)
        {
            // Users without browseallassets still see the list, but the view gets a flag so it can
            // limit what it offers them.
            if (!Principal.IsInRole("browseallassets"))
                ViewData["cantbrowseallassets"] = true;

            RegisterScript("asset/list.js", "hiddenfilter.js");
            RegisterStylesheet("asset/list.css", "hiddenfilter.css");
            // With nolayout set, only the list partial is rendered, which suits requests that
            // refresh the table in place.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                TemplatePath = "~/views/assettable/_assetlist.haml";
            }

            if (operationFailedMessage.Length > 0)
            {
                ViewData["failedoperationsmessage"] = operationFailedMessage;
            }

            base.List();
        }

        public override void Error()
        {
            TemplatePath = "~/views/asset/form.haml";
            base.Error();
        }

        /// <summary>
        /// Runs after the form's entity is loaded or created. It enforces view rights, fills every
        /// lookup the form template reads, applies the owner-visibility rules and duplicate
        /// prefill, and finally decides between edit and read-only mode. New entities (Id 0) return
        /// early, before the edit-rights section.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, Domain.Models.Asset entity)
        {
            // currentUser can be null when no user row matches the identity; CanView, the company
            // check and CanEdit all receive it as it is.
            var currentUser = dc.Users.FirstOrDefault(u => u.Id == Identity.Id);
            // The view check is skipped for new assets (Id 0) and refused with a 403 for existing
            // ones the user may not view.
            if (entity.Id > 0 && !entity.CanView(dc, currentUser))
                throw new AlraNixWebException(403);
            RegisterStylesheet("autocomplete/autocomplete.css", "cluetip/cluetip.css", "limenuvert/menuvert.css");
            RegisterScript("jquery.autocomplete.js",
                "asset/form.js",
                "table.js",
                "jquery.cluetip.min.js",
                "jquery.multipleselect.js", "assetlink/assetlink.js", "assetlink/list.js", "jquery.liMenuVert.js", "columns.js");
            // Only non-archived asset types are offered, in SortOrder, so an archived type can't
            // be chosen for a new asset.
            ViewData["assetTypes"] =
                dc.AssetTypes.Where(at => !at.IsArchive).OrderBy(at => at.SortOrder).ToList();
            // Выставляем часовой пояс для пересчета дат
            ViewData["timezoneid"] = Identity.TimeZoneId;

            var ident = dc.Settings.FirstOrDefault(a => a.Key.Equals("UniqueIdentificator"));
            // The comparison ignores case. When the setting is on, the view gets the setting's
            // text itself rather than true; when it is absent or anything else, it gets false.
            if (ident != null && ident.Value.ToUpperInvariant() == "TRUE")
            {
                ViewData["isUniqueIdentifier"] = ident.Value;
            }
            else
            {
                ViewData["isUniqueIdentifier"] = false;
            }

            // Left as a deferred query excluding the asset itself, so the parent picker can't
            // offer the asset as its own parent; it runs only when the view enumerates it.
            ViewData["parents"] = dc.Assets.Where(x => x.Id != entity.Id);
            ViewData["AssetLinkTypes"] = Domain.Models.AssetLink.GetAssetLinkTypeEnumAsDictionary(Common.Settings.DBSettings);
            // Permission aliases for the user's role are loaded once into an array and then
            // checked in memory for viewusers and showusersall.
            var currentUserPermissions = dc.RolePermissions.Where(rp => rp.RoleId == Identity.RoleId).Select(rp => rp.Permission.Alias).ToArray();
            //проверка на те поля пользователей к которым есть права доступа
            if (!currentUserPermissions.Contains("viewusers"))
            {
                // Without viewusers, the owner is hidden unless the current user owns the asset;
                // an asset with no owner leaves the flag unset.
                if (entity.OwnerId != null)
                {
                    if (entity.OwnerId.Value != Identity.Id)
                    {
                        ViewData["dontShowOwner"] = true;
                    }
                }
            }
            else
            {
                // With viewusers but without showusersall, the owner stays visible only when the
                // owner's company path starts with the current user's company path. For example, a
                // user whose company path is P sees owners whose company path begins with P.
                if (!currentUserPermissions.Contains("showusersall"))
                {
                    if (entity.OwnerId != null)
                    {
                        var owner = dc.Users.FirstOrDefault(u => u.Id == entity.OwnerId.Value);

                        if (currentUser != null && owner != null)
                        {
                            // If either user row is missing, the check is skipped and the owner
                            // stays visible.
                            if (!owner.Company.Path.StartsWith(currentUser.Company.Path))
                            {
                                ViewData["dontShowOwner"] = true;
                            }
                        }
                    }
                }
            }


            // Если мы делаем дубликат
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "oldassetid")))
            {
                // Duplicate mode: the form for a new asset is prefilled from the asset named by
                // oldassetid. int.Parse throws on a non-numeric value and First throws when no
                // asset has that Id.
                ViewData["oldassetid"] = RequestHelper.QueryForm(Request, "oldassetid");
                var oldAsset = dc.Assets.First(a => a.Id == int.Parse(RequestHelper.QueryForm(Request, "oldassetid")));
                // Name, Id and files are not copied; inventory number, archive flag, owner,
                // parent, type, field data and comment are.
                entity.InventoryNumber = oldAsset.InventoryNumber;
                entity.IsArchive = oldAsset.IsArchive;
                entity.OwnerId = oldAsset.OwnerId;
                entity.Owner = oldAsset.Owner;
                entity.Parent = oldAsset.Parent;
                entity.ParentId = oldAsset.ParentId;
                entity.TypeId = oldAsset.TypeId;
                entity.AssetType = oldAsset.AssetType;
                entity.Data = oldAsset.Data;
                entity.Comment = oldAsset.Comment;

                ViewData["AssetSaved"] = ResourceHelper.GeneralResource("Asset.AssetSaved");
            }

            // The type's fields, ordered by SortOrder, become the attribute groups the form
            // renders; an asset with no type gets an empty group.
            ViewData["assetGroupFields"] = entity.AssetType != null
                ? entity.AssetType.AssetTypeFields.OrderBy(p => p.SortOrder).ToEntityFormAttributeGroup()
                : new Domain.ViewModels.EntityFormAttributeGroup();

            if (entity.AssetType != null)
            {
                // The external profile link is built only for assets that carry an ExternalId and
                // are not archived. It also needs a profile template whose TemplateId equals the
                // type's ExternalId, so without a match no link is set.
                if (entity.ExternalId.HasValue && !entity.IsArchive)
                {
                    var zpt = dc.AssetZabbixProfileTemplates.FirstOrDefault(e => e.TemplateId == entity.AssetType.ExternalId);
                    if (zpt != null)
                        ViewData["ZabbixLink"] = zpt.AssetZabbixProfile.ServerWithProtocol + "/hostinventories.php?hostid=" + entity.ExternalId.ToString();
                }

                // New typed assets leave here, so neither export templates nor the edit-rights
                // section apply to them.
                if (entity.Id == 0)
                    return;
                Domain.Models.ExportTemplate.GetListTemplates(ViewData, "Asset", entity.AssetType.Id);
            }

            #region Ограничение прав на редактирование

            // This check catches new assets whose type is null, which skipped the return inside
            // the type branch.
            if (entity.Id == 0)
                return;
            var canEdit = entity.CanEdit(dc, currentUser);
            ViewData["CanEdit"] = canEdit;

            // A read parameter forces read-only even when CanEdit allows editing; when CanEdit is
            // false, read-only is always set.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "read")) || !canEdit)
                ViewData["read"] = true;

            #endregion
        }

        /// <summary>
        /// Rebuilds Filter from scratch on every call. It adds the fixed asset conditions first and
        /// then one condition per additional field of each type from AssetTypes, keyed
        /// "Data_{typeId}_{fieldId}". For example, field 17 of type 3 gets the key "Data_3_17".
        /// Field types outside the switch cases get no condition.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            Filter = new Filter<Domain.Models.Asset>();

            // A single time zone from the identity is shared by every date condition, fixed and
            // per-field.
            TimeZoneInfo timeZone = (Identity).GetTimeZoneInfo();

            Filter.Conditions.Add(new NumericFilterCondition<Domain.Models.Asset>("Id", "Id"));

            Filter.Conditions.Add(new SelectFilterCondition<Domain.Models.Asset>("TypeId", ResourceHelper.GeneralResource("Asset.Type") /*"Тип"*/,
                dc.AssetTypes.OrderBy(t => t.SortOrder)));

            Filter.Conditions.Add(
                new StringFilterCondition<Domain.Models.Asset>("InventoryNumber", ResourceHelper.GeneralResource("Asset.InventoryNumber") /*"Инвентарный номер"*/));

            Filter.Conditions.Add(new StringFilterCondition<Domain.Models.Asset>("Name", ResourceHelper.GeneralResource("Asset.Name") /*"Наименование"*/));

            Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Asset>("Created", ResourceHelper.GeneralResource("Asset.Created") /*"Дата создания "*/, timeZone, true));

            Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Asset>("Changed", ResourceHelper.GeneralResource("Asset.Changed") /*"Дата обновления"*/, timeZone, true));

            Filter.Conditions.Add(new DateFilterCondition<Domain.Models.Asset>("LastSyncDate", ResourceHelper.GeneralResource("Asset.LastSyncDate"), timeZone, true));

            Filter.Conditions.Add(new UserSelectFilterCondition<Domain.Models.Asset, User>("CreatorId", ResourceHelper.GeneralResource("Asset.Creator") /*"Создатель"*/,
                dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers",
                "user.ivp/select?reset=true&tb_mode=ASSETOWNERS"));

            Filter.Conditions.Add(new UserSelectFilterCondition<Domain.Models.Asset, User>("EditorId", ResourceHelper.GeneralResource("Asset.Editor") /*"Редактор"*/,
                dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers",
                "user.ivp/select?reset=true&tb_mode=ASSETOWNERS"));

            Filter.Conditions.Add(new UserSelectFilterCondition<Domain.Models.Asset, User>("OwnerId", ResourceHelper.GeneralResource("Asset.Owner") /*"Владелец"*/,
                dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers",
                "user.ivp/select?reset=true&tb_mode=ASSETOWNERS"));

            Filter.Conditions.Add(
                new AssetOwnerCompanyFilterCondition("AssetOwnerCompany", ResourceHelper.GeneralResource("Asset.OwnerCompany"), dc.Companies.OrderBy(c => c.FullName), "Path",
                    "FullName", ""));

            Filter.Conditions.Add(
                new Domain.Filters.AssetFilter.AssetHasTasksFilterCondition("assettasks", ResourceHelper.GeneralResource("Asset.AssetHasTasks")));

            Filter.Conditions.Add(new StringFilterCondition<Domain.Models.Asset>("Comment", ResourceHelper.GeneralResource("Asset.Comment") /*"Комментарий"*/));

            Filter.Conditions.Add(new BoolFilterCondition<Domain.Models.Asset>("IsArchive", ResourceHelper.GeneralResource("Asset.IsArchive")/*"В архиве"*/));

            Filter.Conditions.Add(new ManualFilterCondition<Domain.Models.Asset>(string.Format("manual"), ResourceHelper.GeneralResource("Task.More"), "additional",
                EntityTypes.Asset));

            // Non-archived combo box options are loaded once and filtered in memory per Select
            // field, instead of one query per field.
            var assetTypeFieldComboBoxes = dc.AssetTypeFieldComboBoxes.Where(p => p.IsArchive == false).ToList();
            // AssetTypes is cached per controller instance, so CreateColumns sees the same types
            // and fields as these conditions.
            foreach (var assetTypeGroup in AssetTypes)
            {
                foreach (var field in assetTypeGroup.AssetTypeFields)
                {
                    switch ((FieldType)field.FieldTypeId)
                    {
                        case FieldType.Bool:
                            // Every per-field condition carries the "additional assettype" class
                            // and its type's name as GroupName, which groups the conditions by
                            // asset type.
                            Filter.Conditions.Add(new AssetFieldBoolFilterCondition(dc,
                                "Data_" + field.AssetType.Id + "_" + field.Id, field.Name, "additional assettype")
                            {
                                GroupName = assetTypeGroup.Name
                            });
                            break;
                        case FieldType.Numeric:
                            Filter.Conditions.Add(new AssetFieldNumericFilterCondition(dc,
                                "Data_" + field.AssetType.Id + "_" + field.Id, field.Name, "additional assettype")
                            {
                                GroupName = assetTypeGroup.Name
                        });
                            break;
                        case FieldType.Date:
                            Filter.Conditions.Add(new AssetFieldDateFilterCondition(dc,
                                "Data_" + field.AssetType.Id + "_" + field.Id, field.Name, timeZone, "additional assettype")
                            {
                                GroupName = assetTypeGroup.Name
                        });
                            break;
                        case FieldType.Select:
                            // This extra database lookup adds a Select condition only when the
                            // field row still exists; the options are that field's entries from
                            // the preloaded list.
                            if (dc.AssetTypeFields.FirstOrDefault(ttf => ttf.Id == field.Id) != null)
                            {
                                Filter.Conditions.Add(new AssetFieldComboBoxFilterCondition(dc,
                                    "Data_" + field.AssetType.Id + "_" + field.Id, field.Name,
                                    assetTypeFieldComboBoxes.Where(p => p.FieldId == field.Id).AsQueryable(),
                                    "additional assettype")
                                {
                                    GroupName = assetTypeGroup.Name
                                });
                            }
                    break;
                        case FieldType.String:
                        case FieldType.Text:
                            Filter.Conditions.Add(new AssetFieldStringFilterCondition(dc,
                                "Data_" + field.AssetType.Id + "_" + field.Id, field.Name, "additional assettype")
                            {
                                GroupName = assetTypeGroup.Name
                            });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The query is materialized with ToList, so it must already be filtered, ordered and
        /// paged. Each asset becomes an AssetHistoryDetails row holding display strings. Field
        /// values are computed per asset in the user's time zone, which falls back to the TimeZone
        /// database setting when the identity has none.
        /// </summary>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Domain.Models.Asset> query)
        {
            string timeZone = Common.Settings.DBSettings["TimeZone"];
            var userTimeZoneId = Identity.TimeZoneId ?? timeZone;

            return query.ToList().Select(a =>
            {
                // The type's field list and the asset's files are captured once per asset and
                // reused by every GetAttribute call and by GenerateExtendedFields.
                var fields = a.AssetType.AssetTypeFields.AsEnumerable();
                var files = a.AssetFiles;

                // The dictionary is keyed by field Id; GenerateExtendedFields reads it with the
                // Ids of the same Fields collection, so each lookup finds its entry.
                var fieldsComputed =
                    a.AssetType.AssetTypeFields.ToDictionary(p => p.Id,
                        p => a.GetAttribute(a.Id, p, "", userTimeZoneId, a.Data, files, false, false));

                // Missing creator or editor shows a fixed system label, while a missing owner
                // shows empty owner and company. FullName is the breadcrumb trail with the asset's
                // own name removed, and it is empty when the name is blank.
                return new Domain.ViewModels.AssetHistoryDetails
                {
                    Id = a.Id,
                    AssetId = a.Id,
                    AssetTypeId = a.TypeId,
                    TypeName = a.AssetType.Name,
                    Name = a.GenerateFullName(),
                    Changed = Common.Helpers.FormatHelper.ConvertToTimeZone(a.Changed, Identity.TimeZoneId),
                    Comment = a.Comment,
                    Created = Common.Helpers.FormatHelper.ConvertToTimeZone(a.Created, Identity.TimeZoneId),
                    LastSyncDate = Common.Helpers.FormatHelper.ConvertToTimeZone(a.LastSyncDate, Identity.TimeZoneId),
                    CreatorName = a.Creator == null ? "AlraNix" : a.Creator.Name,
                    EditorName = a.Editor == null ? "AlraNix" : a.Editor.Name,
                    OwnerName = a.Owner == null ? "" : a.Owner.Name,
                    OwnerCompany = a.Owner == null ? "" : a.Owner.Company.Name,
                    InventoryNumber = a.InventoryNumber,
                    IsArchive = a.IsArchive ? ResourceHelper.GeneralResource("Common.Yes") : "",
                    Data = a.Data,
                    FullName = string.IsNullOrEmpty(a.Name.Trim()) ? "" : a.Breadcrumbs.Replace(a.Name, ""),
                    FieldsComputed = fieldsComputed,
                    Fields = fields
                };
            }).AsQueryable();
        }

        protected override void RowAdded(AlraNixDataContext dc, object rawEntity, ref DataRow dr)
        {
            var entity = (Domain.ViewModels.AssetHistoryDetails)rawEntity;

            // если табличная часть открыта в выборке группы, то убираем подчеркивания из ссылки
            if (ActionKey.ToLower() == "select")
            {
                // In the selection popup, the openlink class in the Name cell becomes nounderline,
                // so names there don't look like navigation links.
                dr["Name"] = dr["Name"].ToString().Replace("openlink", "nounderline");
            }
            // The additional field cells are filled after the Name cell, for every mode.
            GenerateExtendedFields(entity, ref dr);
        }

        /// <summary>
        /// Дополнительные поля актива
        /// </summary>
        /// <param name="entity">актив</param>
        /// <param name="dr">строка таблицы</param>
        public void GenerateExtendedFields(Domain.ViewModels.AssetHistoryDetails entity, ref DataRow dr)
        {
            // For each field of the asset's type, two cells may be written: its own column
            // "field{id}" and the merged column "_merged_column['title']", each only if the table
            // has it. For example, field 17 with ShortName "IP" targets field17 and
            // _merged_column['IP']. Excel export writes plain text; the page writes a link to the
            // asset's view.
            bool isExcelExport = ViewData.ContainsKey("excel");


            foreach (Domain.Models.AssetTypeField f in entity.Fields)
            {
                string string_name = string.Format("field{0}", f.Id);

                // The merged column title uses the ShortName when there is one, otherwise the
                // Name, matching the key CreateColumns used when grouping.
                var mergedColumn = string.Format("_merged_column['{0}']", string.IsNullOrEmpty(f.ShortName) ? f.Name : f.ShortName);


                string fieldValueString = entity.FieldsComputed[f.Id];
                if (dr.Table.Columns.Contains(string_name))
                {
                    if (isExcelExport)
                    {
                        dr[string_name] = fieldValueString;
                    }
                    else
                    {
                        if (f.FieldTypeId == (int)FieldType.Text)
                        { 
                            fieldValueString = Domain.Helpers.EntityFormAttributeGroupHelpers.ReplaceBr(fieldValueString); 
                        }
                        // Text fields have their line breaks turned into HTML breaks before
                        // wrapping, and only for the page, since Excel takes the raw value.
                        dr[string_name] = string.Format("<a class=\"openlink\" href=\"" + ViewData["Controller"] + ".ivp/view/{0}\">{1}</a>", entity.Id, fieldValueString);
                    }
                }


                if (dr.Table.Columns.Contains(mergedColumn))
                {
                    // Empty values are skipped here, so a blank field never overwrites a merged
                    // cell that already holds a value.
                    if (!string.IsNullOrEmpty(fieldValueString))
                    {
                        if (isExcelExport)
                        {
                            dr[mergedColumn] = fieldValueString;
                        }
                        else
                        {
                            dr[mergedColumn] = "<a class=\"openlink\" href=\"" + ViewData["Controller"] + ".ivp/view/" + entity.Id + "\">&nbsp;" + fieldValueString + "</a>";
                        }
                    }

                }
            }
        }

        protected IEnumerable<Domain.Models.AssetType> AssetTypes
        {
            get
            {
                // Loaded once per controller instance from its own data context. Only types that
                // have at least one field other than CustomHtml are kept, ordered by SortOrder,
                // with their fields included.
                if (assetTypes == null)
                {
                    var dbc = new AlraNixDataContext();
                    assetTypes = dbc.AssetTypes.Include(s => s.AssetTypeFields).OrderBy(at => at.SortOrder).Where(at => at.AssetTypeFields.Count > 0 && at.AssetTypeFields.Any(atf => atf.FieldTypeId != (int)FieldType.CustomHtml)).ToList();
                }
                return assetTypes;
            }
        }

        private IEnumerable<Domain.Models.AssetType> assetTypes;

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            // Two groupings are built from every non-CustomHtml field. merged groups columns by
            // display title across types; customColumnsList groups them by asset type name for the
            // column picker.
            var customColumnsList = new Dictionary<string, List<Column>>();
            // A copy of the columns taken before any field columns are added, so DefaultColumns
            // holds only the fixed columns.
            var allFields = new List<Column>(Columns);
            ViewData["DefaultColumns"] = allFields;
            var merged = new Dictionary<string, List<Column>>();

            foreach (var assetType in AssetTypes)
            {
                foreach (var atf in assetType.AssetTypeFields.Where(atf => atf.FieldTypeId != (int)FieldType.CustomHtml))
                {
                    var name = string.IsNullOrEmpty(atf.ShortName) ? atf.Name : atf.ShortName;

                    // A field column's Id is always "field{fieldId}"; Order and
                    // GenerateExtendedFields depend on that prefix.
                    var column = new Column(string.Format("field{0}", atf.Id), name, 5);
                    // Text columns get no SortAlias, which makes them unsortable, and they wrap in
                    // Excel.
                    if (atf.FieldTypeId == (int)FieldType.Text)
                    {
                        column.SortAlias = null;
                        column.ExcelDataType = "wrap";
                        column.CssClass = "pleft10important";
                    }

                    switch ((FieldType)atf.FieldTypeId)
                    {
                        case FieldType.Numeric:
                            column.ExcelDataType = "NUMERIC";
                            break;
                        case FieldType.Date:
                            {
                                column.ExcelDataType = "DATETIME";
                                column.ExcelWidth = 50;
                                break;
                            }
                    }

                    // Fields of different types that share a title land in the same list, which
                    // decides below whether a merged column replaces them.
                    if (merged.ContainsKey(name))
                    {
                        merged[name].Add(column);
                    }
                    else
                    {
                        merged.Add(name, new List<Column> { column });
                    }

                    if (customColumnsList.ContainsKey(atf.AssetType.Name))
                    {
                        customColumnsList[atf.AssetType.Name].Add(column);
                    }
                    else
                    {
                        customColumnsList.Add(atf.AssetType.Name, new List<Column>() { column });
                    }
                }
            }

            foreach (var element in merged)
            {
                var columns = element.Value;

                // A title shared by several fields becomes one merged column, and the individual
                // field columns are not added to Columns. A title used by a single field adds that
                // field's own column.
                if (columns.Count > 1)
                {
                    // The merged SortAlias joins the field numbers with '|'. If the aliases are
                    // field17 and field42, it becomes field17|42, which Order splits back into
                    // Ids. If any member is unsortable, such as a Text field, the merged column is
                    // unsortable too.
                    var mergedColumn = new Column(string.Format("_merged_column['{0}']", element.Key), element.Key, 5)
                    {
                        SortAlias = (columns.All(e => e.SortAlias != null))
                                        ? "field" + columns.Select(e => e.SortAlias.Replace("field", "")).Aggregate((e1, e2) => e1 + "|" + e2)
                                        : null
                    };
                    this.Columns.Add(mergedColumn);
                }
                else
                {
                    this.Columns.Add(columns[0]);
                }
            }

            foreach (var element in customColumnsList)
            {
                foreach (var column in element.Value)
                {
                    // The per-type lists share the same Column objects. Members of a shared title
                    // are renamed to the merged Id so the picker toggles the merged column; the
                    // lookup relies on Title being the same key used in merged.
                    column.Id = merged[column.Title].Count() > 1 ? String.Format("_merged_column['{0}']", column.Title) : column.Id;
                }
            }
            ViewData["CustomColumnsList"] = customColumnsList;
        }

        protected override IQueryable<Domain.Models.Asset> Search(IQueryable<Domain.Models.Asset> query, DbContext dc)
        {
            // Search runs only when the saved state holds tb_search. It builds a
            // System.Linq.Dynamic.Core expression string, so a string that fails to parse throws
            // the ParseException that ProcessTable catches.
            if (!string.IsNullOrEmpty(State["tb_search"]))
            {
                var query_string = Common.Helpers.LINQHelper.GenerateSearchString(typeof(Domain.Models.Asset), null);

                // @0 matches anywhere in the mapped field data, in the Id's text, or in the
                // owner's company name and owner name; the owner clause applies only when the
                // owner has a company.
                query_string += "||Convert.ToString(DataMapped).Contains(@0)" +
                                "||Convert.ToString(Id).Contains(@0)" +
                                "||(Owner.Company!=null&&(Owner.Company.Name.Contains(@0)||Owner.Name.Contains(@0)))";

                // Quotes are removed only from the split words; @0 is the whole search text,
                // lowercased and trimmed.
                var words = State["tb_search"].Replace("\"", "").Split(' ');
                var parameters = new List<object> { State["tb_search"]?.ToLower().Trim() };
                // With more than one word, each word longer than two characters adds its own
                // InventoryNumber clause with the next parameter index. For "ab cde fgh", the
                // parameters are ["ab cde fgh", "cde", "fgh"], and clauses @1 and @2 are added,
                // while "ab" is ignored.
                if (words.Length > 1)
                {
                    foreach (var w in words.Where(w => w.Length > 2))
                    {
                        query_string += string.Format("||InventoryNumber.Contains(@{0})", parameters.Count);
                        parameters.Add(w);
                    }
                }

                // Matches are ordered newest Id first; Order later replaces this when tb_orderby
                // is set.
                query = query.Where(query_string, parameters.ToArray()).OrderByDescending(q => q.Id);
            }
            return query;
        }

        protected override NameValueCollection FormatRow(object entity)
        {
            var result = base.FormatRow(entity);

            // Ordinary table views add links to cells. The select action adds links whose onclick
            // passes the row to addSelectedAssets, and the user and company views return the row
            // unchanged.
            if (!(ViewData["Action"].ToString() == "userasset") && !(ViewData["Action"].ToString() == "companyasset") && ViewData["Action"].ToString() != "select")
            {
                return ViewHelpers.TableRowFormatHelper.AddLinksToCell(result, VisibleColumns, ViewData);
            }
            if (ViewData["Action"].ToString() == "select")
            {
                return ViewHelpers.TableRowFormatHelper.AddLinksToCell(result, VisibleColumns, ViewData, "",
                    "onclick=\"return addSelectedAssets({0})\"");
            }
            return result;
        }

        [AllowedRole("editassets")]
        public override void Create()
        {
            RegisterStylesheet("asset/form.css");
            TemplatePath = "~/views/asset/form.haml";
            base.Create();
        }

        [AllowedRole("editassets")]
        protected override void BeforeSubmit(AlraNixDataContext dc, Domain.Models.Asset entity)
        {
            // Name, comment and inventory number go through the XSS helper before Submit, which
            // copies the request into the entity.
            entity.Name = Common.Helpers.XSSHelper.ClearXXS(entity.Name);
            entity.Comment = Common.Helpers.XSSHelper.ClearXXS(entity.Comment);
            entity.InventoryNumber = Common.Helpers.XSSHelper.ClearXXS(entity.InventoryNumber);
            TemplatePath = "~/views/asset/form.haml";
            // When only TypeId or OwnerId is set, the matching navigation objects are loaded, so
            // Submit sees the objects as well as the ids.
            if (entity.AssetType == null)
            {
                entity.AssetType = dc.AssetTypes.SingleOrDefault(at => at.Id == entity.TypeId);
            }
            if (entity.OwnerId.HasValue)
            {
                entity.Owner = dc.Users.FirstOrDefault(u => u.Id == entity.OwnerId);
            }
            entity.Submit(Request, Identity.Id, Identity.TimeZoneId);
            // The change set is read after Submit. Any insert or update flags the history update
            // that AfterSubmit performs.
            if (dc.GetChangeSet().Inserts.Count > 0 || dc.GetChangeSet().Updates.Any())
            {
                UpdateHistory = true;
            }
        }

        protected override void AfterSubmit(AlraNixDataContext dc, Domain.Models.Asset entity)
        {
            bool update = false;
            // By now the entity has its Id. Types that don't display an inventory number get the
            // Id as text, so asset 105 gets "105".
            if (entity.AssetType != null && !entity.AssetType.DisplayInventoryNumber)
            {
                entity.InventoryNumber = entity.Id.ToString();
                update = true;
            }

            if (UpdateHistory)
            {
                UpdateHistory = false;
                // Only the first attached file is recorded, appended to the newest history record
                // as a field element. Its id is the file's FieldId and its text is
                // "fileId|fileName", such as "7|photo.png".
                var file = entity.AssetFiles.FirstOrDefault();
                if (file != null)
                {
                    var historyData = entity.AssetHistories.Last().Data;
                    historyData.Add(new XElement("field",
                                            new XAttribute("id", file.FieldId),
                                            new XText(string.Format("{0}|{1}", file.Id, file.Name))));

                    // The history data is assigned as a new XElement rather than left mutated in
                    // place, so the property itself receives a new value.
                    entity.AssetHistories.Last().Data = new XElement(historyData);
                    update = true;
                }
            }

            // A single save covers both the inventory number and the history change, and runs only
            // when one of them happened.
            if (update) dc.SubmitChanges();

            // "Save and continue" sends the user to Create with oldassetid, which EntityLoaded
            // uses to prefill a copy of the asset just saved.
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "resumeaftersave")))
            {
                RedirectToAction("Create", new string[] { "?oldassetid=" + entity.Id.ToString() });
            }

            // oldOwnerId is set only for existing assets. For a new asset it stays null, so giving
            // a new asset an owner also counts as a change. Notification runs only when the
            // NotifyAssetOwnerChange setting is TRUE, ignoring case.
            if (oldOwnerId != entity.OwnerId &&
                Common.Settings.GetFromDatabase("NotifyAssetOwnerChange").ToUpperInvariant() == "TRUE")
            {
                new AssetService().ProcessNotification(dc, entity, oldOwnerId);
            }
            base.AfterSubmit(dc, entity);
        }

        private int? oldOwnerId;

        protected override void BeforeEntityInitialized(AlraNixDataContext dc, Domain.Models.Asset entity)
        {
            // Records the owner the asset had before this request, so AfterSubmit can tell whether
            // the owner changed.
            if (entity != null && entity.Id > 0)
            {
                oldOwnerId = entity.OwnerId;
            }

            base.BeforeEntityInitialized(dc, entity);
        }


        protected override void CustomInit(AlraNixDataContext dc)
        {
            ViewData["mode"] = "table";
            // The referer is split on '&', and only segments containing '=' are kept. Each key is
            // lowercased, and the value is the text between the first '=' and any second '='.
            var referer = Request.Headers.Referer.ToString().TrimStart('?').Split('&').Where(s => s.Contains("="));
            var refererStates = referer.Select(s => new { key = s.ToLower().Split('=')[0], Value = s.Split('=')[1] });
            var tbSelectModeStart = refererStates?.FirstOrDefault(s => s.key == "tb_select_mode")?.Value;

            // A referer value fills State only when State lacks that key, so a value already in
            // the saved state always wins.
            if (!State.AllKeys.Contains("tb_select_mode") && tbSelectModeStart != null)
            {
                State["tb_select_mode"] = tbSelectModeStart;
            }

            var tbTaskIdStart = refererStates?.FirstOrDefault(s => s.key == "tb_task_id")?.Value;
            if (!State.AllKeys.Contains("tb_task_id") && tbTaskIdStart != null)
            {
                State["tb_task_id"] = tbTaskIdStart;
            }

            var tbServiceIdStart = refererStates?.FirstOrDefault(s => s.key == "tb_service_id")?.Value;
            if (!State.AllKeys.Contains("tb_service_id") && tbServiceIdStart != null)
            {
                State["tb_service_id"] = tbServiceIdStart;
            }

            // проставляем текущий фильтр (должен проверить права БД)
            var filterCookie = Request.Cookies["tb_taskfiltersetting"];

            // The current filter setting is applied from the tb_taskfiltersetting cookie. Its
            // presence is passed as a flag, and an empty string is passed when the cookie is
            // absent.
            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, filterCookie != null, filterCookie ?? string.Empty, Identity.Id, true);
        }


        /// <summary>
        /// Возвращает поля для выбранного типа
        /// </summary>
        /// <param name="typeId">идентификатор типа id</param>
        public void GetTypeFields(string typeId)
        {
            // A typeId that doesn't parse becomes 0. When no type matches, nothing is rendered, so
            // the caller gets an empty response.
            int id;
            int.TryParse(typeId, out id);
            using (var dc = new AlraNixDataContext())
            {
                var type = dc.AssetTypes.FirstOrDefault(x => x.Id == id);
                if (type == null) return;
                LayoutPath = "none";
                TemplatePath = "~/views/assettable/_loadattributes.haml";
                ViewData["entity"] = new Domain.Models.Asset();
                ViewData["assetGroupFields"] = type.AssetTypeFields.OrderBy(p => p.SortOrder)
                    .ToEntityFormAttributeGroup();
                RenderView();
            }
        }

        private void SetReportPathes()
        {
            // Swaps the table, saved-states, filter and columns partials for the report versions.
            // Report calls it, and so do LoadFilter, EditFilter and LoadColumns when customPath is
            // present, so partial reloads of a report use the same templates.
            TablePartialTemplatePath = "~/views/_reports/table.haml";
            SavedStatesTemplatePath = "~/views/_reports/savedstates.haml";
            FilterTemplatePath = "~/views/_reports/filter.haml";
            ColumnsTemplatePath = "~/views/_reports/columns.haml";
        }

        /// <summary>
        /// Sets ActionKey to report before ProcessTable. CustomFilter then returns an empty result
        /// until a filter is applied or the columns change, so the first page load runs no real
        /// query.
        /// </summary>
        [AllowedRole("viewreports")]
        public void Report()
        {
            SetReportPathes();
            RegisterScript("reports/report.js", "servicereport/list.js", "hiddenfilter.js");
            RegisterStylesheet("report.css", "hiddenfilter.css");
            RegisterTableStylesheet();

            // Template and layout are chosen only when not already set. nolayout selects the
            // resizable table partial, and otherwise the full report page with the page layout is
            // used.
            if (string.IsNullOrEmpty(TemplatePath))
                TemplatePath = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout"))
                    ? "~/views/_reports/resizetable.haml"
                    : "~/views/assettable/report.haml";

            if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                LayoutPath = "~/views/layouts/page.haml";

            RegisterTableScripts();
            ActionKey = "report";
            ViewData["Action"] = "report";
            ProcessTable();
        }

        public void LoadRightMenu()
        {
            // Sets the Action and the right-filter template before calling UserAsset, which keeps
            // that template because it checks for exactly this path.
            Action = "userasset";
            LayoutPath = "none";
            TemplatePath = "~/views/_table/rightfilter.haml";
            UserAsset();
        }

        public void UserAsset()
        {
            // A missing or invalid popup or readOnly value parses to false.
            bool popup;
            bool.TryParse(RequestHelper.QueryForm(Request, "popup"), out popup);

            bool readOnly;
            bool.TryParse(RequestHelper.QueryForm(Request, "readOnly"), out readOnly);
            ViewData["popup"] = popup;
            ViewData["readOnly"] = readOnly;

            ActionKey = Action;
            // tb_userid is listed as filter-independent for the base class; CustomFilter reads it
            // to restrict the view to that owner.
            FilterIndependentKeys.AddRange(new List<string> { "tb_userid" });
            // Only when the template is not the right-filter one: nolayout picks the bare table,
            // otherwise the user page without layout.
            if (TemplatePath != "~/views/_table/rightfilter.haml")
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                {
                    LayoutPath = "none";
                    TemplatePath = "~/views/assettable/user.haml";
                }
                else
                {
                    TemplatePath = "~/views/_table/table.haml";
                }
            }

            ProcessTable();
        }

        public void CompanyAsset()
        {
            bool popup;
            bool.TryParse(RequestHelper.QueryForm(Request, "popup"), out popup);

            bool readOnly;
            bool.TryParse(RequestHelper.QueryForm(Request, "readOnly"), out readOnly);
            ViewData["popup"] = popup;
            ViewData["readOnly"] = readOnly;
            ActionKey = Action;
            // Same pattern as UserAsset, keyed by tb_companyid, which CustomFilter turns into the
            // set of users of that company.
            FilterIndependentKeys.AddRange(new List<string> { "tb_companyid" });
            if (TemplatePath != "~/views/_table/rightfilter.haml")
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                {
                    LayoutPath = "none";
                    TemplatePath = "~/views/assettable/company.haml";
                }
                else
                {
                    TemplatePath = "~/views/_table/resizetable.haml";
                }
            }

            ProcessTable();
        }

        public void Select()
        {
            ViewData["popup"] = true;
            ViewData["selectmode"] = RequestHelper.QueryForm(Request, "selectmode") ?? "";
            RegisterScript("table.js", "columns.js", "jquery.multipleselect.js", "asset/select.js",
                "jquery-ui.min.js", "jquery.autocomplete.js");
            RegisterStylesheet("asset/select.css", "autocomplete/autocomplete.css");
            ActionKey = Action;
            // These are the state keys CustomFilter's select branch reads to pick the mode and
            // exclude already linked assets.
            FilterIndependentKeys.AddRange(new List<string>
                                               {
                                                   "tb_service_id", "tb_select_mode", "tb_task_id", "tb_userid"
                                               });

            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/assettable/select.haml";
            }
            else
            {
                TemplatePath = "~/views/_table/table.haml";
            }

            ProcessTable();
        }


        protected override IQueryable<Domain.Models.Asset> CustomFilter(AlraNixDataContext dc, IQueryable<Domain.Models.Asset> query)
        {
            // Every view is first limited to the assets AssetSpecification allows for the user and
            // ordered by Path. The mode-specific restrictions below are added on top.
            query = query.Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate).OrderBy(a => a.Path);
            // When an Id column exists, the Name column is listed as fixed for the view.
            if (Columns.Any(c => c.Id == "Id"))
            {
                ViewData["FixedColumns"] = Columns.Where(c => c.Id == "Name").ToList();
            }

            #region Режим отображения
            // Without a numeric tb_userid, the per-user view shows every visible asset.
            if (ActionKey.ToLower() == "userasset")
            {
                int userOwnerId;
                if (int.TryParse(State["tb_userid"], out userOwnerId))
                    return query.Where(x => x.OwnerId == userOwnerId);
                return query;
            }

            if (ActionKey.ToLower() == "companyasset")
            {
                int companyId;
                if (int.TryParse(State["tb_companyid"], out companyId))
                {
                    // The company's user Ids are joined into text such as "4,9". SDF_SplitString
                    // splits it in the database, and assets match when their OwnerId text equals
                    // one of the parts.
                    var possibleOwners = String.Join(",", dc.Users.Where(u => u.CompanyId == companyId).Select(u => u.Id).ToArray());

                    return
                        query.Where(
                            x =>
                                dc.SDF_SplitString(possibleOwners, ',').Where(ss => ss.part == x.OwnerId.ToString())
                                    .Any());
                }
                return query;
            }

            if (ActionKey.ToLower() == "report")
            {
                // An empty result until a filter is applied or the columns change; see Report.
                if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
                {
                    return query;
                }
                else
                {
                    return query.Where(q => false); // пустая выборка для первой загрузки страницы
                }
            }

            if (ActionKey.ToLower() != "select")
                return query;

            // Missing service, task or user ids parse to 0. Task id 0 turns off the exclusion of
            // assets already in a task.
            int serviceid;
            int.TryParse(State["tb_service_id"], out serviceid);

            int taskid;
            int.TryParse(State["tb_task_id"], out taskid);

            var service = dc.Services.SingleOrDefault(s => s.Id == serviceid);

            int userid;
            int.TryParse(State["tb_userid"], out userid);
            var assetIds = RequestHelper.GetIdsFromString(State["tb_asset_id"]);

            // An empty tb_select_mode becomes "none", which falls through to the default branch
            // and returns the query unchanged.
            var selectMode = !string.IsNullOrEmpty(State["tb_select_mode"])
                ? State["tb_select_mode"].ToUpper()
                : "none";

            switch (selectMode)
            {
                //Режим отображения - Только в задаче
                case "TASK":
                    // The count query uses the service's assets from tf_TaskServiceAssets, minus
                    // archived ones and ones already on the task. PaginateAsset counts from it
                    // instead of the page query.
                    _queryForCount = query.Join(dc.tf_TaskServiceAssets(serviceid), a => a.Id, sa => sa.Id,
                        (a, sa) => new { a, sa })
                        .Select(r => r.a)
                        .Where(x => !x.IsArchive && (taskid == 0 || !dc.TaskAssets.Any(ta => ta.AssetId == x.Id && ta.TaskId == taskid)));
                    // Non-archived assets whose Path begins with the Path of any asset bound to
                    // the service or to a service whose Path contains this service's Path, so
                    // descendants of bound assets qualify. Assets already on the task are
                    // excluded.
                    return query.Where(
                        x => !x.IsArchive
                             && dc.ServiceAssets
                                 .Where(a => a.ServiceId == serviceid || (service != null && a.Service.Path.Contains(service.Path)))
                                 .Select(a => a.Asset.Path)
                                 .Any(a => EF.Functions.Like(x.Path, a + "%"))
                             && (taskid == 0 || !dc.TaskAssets.Any(ta => ta.AssetId == x.Id && ta.TaskId == taskid)));

                //Режим отображения - Только в сервисе
                case "SERVICE":
                    // Collects the service's bound asset Ids and then, round by round, adds the
                    // children of those already collected. For example, with 1 bound, 2 a child of
                    // 1 and 3 a child of 2, the rounds add [2], then [3], then nothing, leaving
                    // {1, 2, 3}.
                    var assetsById =
                        dc.ServiceAssets.Where(a => a.ServiceId == serviceid)
                            .Select(a => a.AssetId)
                            .ToList();

                    if (assetsById.Any())
                    {
                        var altAssetsById =
                            dc.Assets.Where(
                                    s =>
                                        s.ParentId != null &&
                                        assetsById.Contains(s.ParentId.Value) && !assetsById.Contains(s.Id))
                                .Select(s => s.Id)
                                .ToList();

                        // The loop ends because each round adds only Ids not yet collected, and
                        // the set of assets is finite.
                        while (altAssetsById.Any())
                        {
                            assetsById = assetsById.Union(altAssetsById).ToList();
                            altAssetsById = dc.Assets.Where(s => s.ParentId != null && assetsById.Contains(s.ParentId.Value)
                                                            && !assetsById.Contains(s.Id)).Select(s => s.Id).ToList();
                        }
                    }

                    // SERVICE mode offers every asset outside the service's bound assets and their
                    // descendants.
                    return query.Where(x => !assetsById.Contains(x.Id));

                //Режим отображения - Только по пользователю
                case "OWNER":
                    // OWNER mode offers assets without a SoftwareId that the user doesn't own,
                    // including unowned ones; the explicit null test is needed because comparing a
                    // null OwnerId with != does not keep the row.
                    return
                        query.Where(x => x.SoftwareId == null && (x.OwnerId != userid || x.OwnerId == null));

                //Все используемые активы
                case "ASSETPARENTS":
                    // ASSETPARENTS mode offers everything except the Ids listed in tb_asset_id.
                    return query.Where(x => !assetIds.Contains(x.Id));

                default:
                    return query;
            }
        }
        #endregion


        public override void LoadFilter()
        {
            // customPath marks a filter reload coming from a report page, which needs the report
            // partials.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "customPath")))
            {
                SetReportPathes();
            }

            base.LoadFilter();
        }

        public override void EditFilter()
        {
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "customPath")))
            {
                SetReportPathes();
            }
            base.EditFilter();
        }

        public override void LoadColumns()
        {
            if (!Principal.IsInRole("browseallassets"))
                ViewData["cantbrowseallassets"] = true;
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "customPath")))
            {
                SetReportPathes();
            }
            base.LoadColumns();
        }

        protected override IQueryable<Domain.Models.Asset> Order(AlraNixDataContext dc, IQueryable<Domain.Models.Asset> query)
        {
            // tb_orderby is a comma list of "key direction", such as "field17 desc, Name asc". A
            // missing direction means ascending, and any direction other than exactly "asc" means
            // descending. The first key applied uses OrderBy; later keys use ThenBy.
            var orderby = State["tb_orderby"] ?? "";

            if (orderby.Length == 0)
            {
                return query;
            }

            bool firstOrdering = true;

            // With "field17 desc, Name asc", field 17 becomes the primary descending sort, and
            // Name is then added with ThenBy because firstOrdering is already false.
            foreach (var s in orderby.Split(','))
            {
                var s_ = s.Trim().Split(' ');
                if (s_.Length == 0)
                    continue;

                var key = s_[0] ?? "";
                var order = s_.Length == 2 ? s_[1] ?? "asc" : "asc";
                bool isAascending = (order == "asc");


                // Keys starting with "field" sort by additional field values computed in the
                // database. A single Id uses the field's own value function. Several Ids joined
                // with '|' come from a merged column.
                if (key.StartsWith("field"))
                {
                    // The "field" prefix is removed and the rest is split on '|', so "field17|42"
                    // gives ["17", "42"].
                    var fieldKeys = key.Remove(0, 5).Split('|');
                    if (fieldKeys.Length == 1)
                    {
                        int fieldid;

                        if (int.TryParse(fieldKeys[0], out fieldid))
                        {
                            var field = dc.AssetTypeFields.SingleOrDefault(f => f.Id == fieldid);

                            if (field != null)
                            {
                                // Numeric fields sort by the numeric attribute function so that 9
                                // comes before 10; every other type sorts as text.
                                if (field.FieldTypeId == (int)FieldType.Numeric)
                                {
                                    Expression<Func<Domain.Models.Asset, float?>> keyExpr = a => dc.uf_GetNumericAssetAttribute(a.Id, fieldid);

                                    query = SortingAssetQuery<float?>(query, keyExpr, isAascending, ref firstOrdering);

                                }
                                else
                                {
                                    Expression<Func<Domain.Models.Asset, string>> keyExpr = a => dc.uf_GetAssetAttribute(a.Id, fieldid);

                                    query = SortingAssetQuery<string>(query, keyExpr, isAascending, ref firstOrdering);
                                }

                                firstOrdering = false;
                            }
                        }
                    }
                    else
                    {
                        // Parts that don't parse as integers are dropped, and the remaining Ids
                        // are looked up together.
                        var fieldIds = new List<int>();
                        foreach (var fieldId in fieldKeys)
                        {
                            int fieldIdNumber;
                            if (int.TryParse(fieldId, out fieldIdNumber))
                                fieldIds.Add(fieldIdNumber);
                        }

                        var fields = dc.AssetTypeFields.Where(f => fieldIds.Contains(f.Id)).ToArray();
                        // The XML tells the merged-value function which field to read for each
                        // asset type; see GetXmlMergedColumnsForAssets. The dictionary is keyed by
                        // type Id, one field per type.
                        var xml = GetXmlMergedColumnsForAssets(fields.Select(e => new KeyValuePair<int, Dictionary<int, FieldType>>(e.TypeId, new Dictionary<int, FieldType> { { e.Id, e.FieldType } })).ToDictionary(e => e.Key, e => e.Value)).ToString();

                        // When every merged field is numeric, the merged value is converted to a
                        // number before sorting; otherwise it sorts as text.
                        if (fields.All(e => e.FieldType == FieldType.Numeric))
                        {
                            Expression<Func<Domain.Models.Asset, decimal?>> keyExpr = e => dc.uf_TryConvertToNumeric(dc.uf_GetAssetAttributeForMergedFields(e.Id, e.TypeId, xml));

                            query = SortingAssetQuery<decimal?>(query, keyExpr, isAascending, ref firstOrdering);
                        }
                        else
                        {
                            Expression<Func<Domain.Models.Asset, string>> keyExpr = e => dc.uf_GetAssetAttributeForMergedFields(e.Id, e.TypeId, xml);

                            query = SortingAssetQuery<string>(query, keyExpr, isAascending, ref firstOrdering);
                        }
                    }
                }
                else if (firstOrdering)
                {
                    // The first plain key replaces the Path or Id ordering set earlier, using
                    // OrderBy_ with the property name as text.
                    firstOrdering = false;
                    query = isAascending ? query.OrderBy_(key) : query.OrderByDescending_(key);
                }
                else
                {
                    // The cast is valid only because an earlier key in this loop already produced
                    // an ordered query.
                    query = isAascending
                        ? ((IOrderedQueryable<Domain.Models.Asset>)query).ThenBy_(key)
                        : ((IOrderedQueryable<Domain.Models.Asset>)query).ThenByDescending_(key);
                    
                }
            }
            return query;
        }

        private static IQueryable<Domain.Models.Asset> SortingAssetQuery<TModel>(IQueryable<Domain.Models.Asset> query, Expression<Func<Domain.Models.Asset, TModel>> keySelector, bool isAascending, ref bool firstOrdering)
        {
            // Shared by the field sorts. firstOrdering is passed by reference so the caller's loop
            // knows later keys must use ThenBy.
            if (firstOrdering)
            {
                firstOrdering = false;
                return (isAascending)
                           ? query.OrderBy(keySelector)
                           : query.OrderByDescending(keySelector);
            }

            return (isAascending)
                       ? ((IOrderedQueryable<Domain.Models.Asset>)query).ThenBy(keySelector)
                       : ((IOrderedQueryable<Domain.Models.Asset>)query).ThenByDescending(keySelector);
        }

        private static XElement GetXmlMergedColumnsForAssets(IEnumerable<KeyValuePair<int, Dictionary<int, FieldType>>> margedFields)
        {
            // For example, type 3 with field 17 gives Root, then AssetType id="3", then
            // AssetTypeField with dataTypeId set to the field's FieldType number and the text 17.
            var xml = new XElement(
                    "Root",
                        from x in margedFields
                        select new XElement("AssetType",
                                       new XAttribute("id", x.Key),
                                       from v in x.Value
                                       select new XElement("AssetTypeField", new XAttribute("dataTypeId", (int)v.Value), v.Key)
                                   ));

            return xml;
        }

        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            base.PrepareDataTable(dc, ref dt);

            //append path to assets to export to excel
            if (dt.Columns.Contains("Name") || dt.Columns.Contains("FullName"))
            {
                // For Excel only, Name and FullName lose their HTML, and Name is prefixed with a
                // redirect address to the asset; the Id column must be present for the conversion.
                if (ViewData.ContainsKey("excel"))
                {
                    // The user's account address, with any trailing slash removed, is the base of
                    // each redirect link; First throws when the identity has no user row.
                    var accountName = dc.Users.First(u => u.Id == Identity.Id).GetServiceDeskPath().TrimEnd('/');

                    foreach (DataRow row in dt.Rows)
                    {
                        var id = Convert.ToInt32(row["Id"]);

                        if (dt.Columns.Contains("Name"))
                        {
                            // For asset 12 whose cell holds a link around "Printer", the cell
                            // becomes the account address plus
                            // "/redirect.htm?page=assettable.ivp/view/12 Printer". The non-greedy
                            // pattern removes each tag on its own.
                            row["Name"] = string.Format("{0}/redirect.htm?page=assettable.ivp/view/{1} {2}",
                                accountName, id, Regex.Replace(row["Name"].ToString(), "<.*?>", String.Empty).Trim());
                        }

                        if (dt.Columns.Contains("FullName"))
                        {
                            row["FullName"] = Regex.Replace(row["FullName"].ToString(), "<.*?>", String.Empty).Trim();
                        }
                    }
                }
            }
        }

        public override void Delete()
        {
            using (var dc = new AlraNixDataContext())
            {
                int[] ids;
                // A comma after the first character means a list of Ids; otherwise the value must
                // be a single integer, or an ArgumentException is thrown.
                if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
                {
                    ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                }
                else
                {
                    ids = new int[1];
                    if (!int.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]))
                        throw new ArgumentException(ResourceHelper.GeneralResource("Task.InvalidIdentifier"));
                }


                var assets = dc.Assets.Where(a => ids.Contains(a.Id)).ToList();

                foreach (var asset in assets)
                {
                    // Task links are cleared before the assets are deleted.
                    asset.TaskAssets.Clear();
                }

                bool withChildren;
                bool.TryParse(RequestHelper.QueryForm(Request, "withChildren"), out withChildren);

                // Unless withChildren is true, children of the deleted assets are detached and
                // kept as top-level assets; with it, they are left for the base Delete.
                if (!withChildren)
                {
                    var children = dc.Assets.Where(a => a.ParentId != null && ids.Contains(a.ParentId.Value)).ToList();

                    foreach (var child in children)
                    {
                        child.Parent = null;
                    }
                }




                // Link and parent changes are saved before base.Delete runs.
                dc.SubmitChanges();
                base.Delete();
            }
        }

        public void ChangeFieldsForm()
        {
            try
            {
                // The asset list's button for the ticked rows sends them as id.
                ViewData["ids"] = RequestHelper.QueryForm(Request, "ids") ?? RequestHelper.QueryForm(Request, "id");

                // The selected Ids are matched in the database with SDF_SplitString. The per-field
                // form is offered only when all selected assets share a single type.
                using (var dc = new AlraNixDataContext())
                {
                    var typeIds = dc.Assets.Where(e => dc.SDF_SplitString(Convert.ToString(ViewData["ids"]), ',').Any(ss => ss.part == e.Id.ToString()))
                        .Select(e => e.TypeId)
                        .Distinct()
                        .ToArray();

                    // With several types, or none, no field group is supplied and only the common
                    // fields are offered.
                    if (typeIds.Length == 1)
                    {
                        var type = dc.AssetTypes.First(e => e.Id == typeIds[0]);
                        // Assets of an externally synced type get only a flag, with no field
                        // group, so their fields aren't offered for editing here.
                        if (type.ExternalId.HasValue)
                        {
                            ViewData["external"] = true;
                        }
                        else
                        {
                            ViewData["entity"] = new Domain.Models.Asset();
                            ViewData["assetGroupFields"] = type.AssetTypeFields.OrderBy(p => p.SortOrder).ToEntityFormAttributeGroup();

                        }
                    }

                }

                TemplatePath = "~/views/assettable/changefieldsform.haml";

                LayoutPath = "~/views/layouts/dialog.haml";

                RegisterScript("jquery.autocomplete.js",
                    "asset/form.js",
                    "jquery.multipleselect.js");

                RenderView();
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
            }
        }

        public void ChangeFieldsSubmit()
        {
            // Every Id must be an integer, or int.Parse throws before anything is changed.
            var ids = RequestHelper.QueryForm(Request, "id").Split(',').Select(int.Parse).ToArray();

            //получить список добавочных полей для изменения
            var displayedFields = RequestHelper.QueryForm(Request, "displayedFields").Split(',').Where(e => !string.IsNullOrEmpty(e)).ToArray();

            // Entries such as "field17" become field Id 17; the other entries (ownerid, parentid,
            // comment) switch the common fields on.
            var additionalFields = displayedFields.Where(e => e.StartsWith("field")).Select(e => Convert.ToInt32(e.Replace("field", string.Empty))).ToArray();

            var okIds = new List<int>();
            var noEditIds = new List<int>();

            string errorMessage = null;

            using (var dc = new AlraNixDataContext())
            {
                Domain.Models.Asset newParent = null;
                User newOwner = null;

                // The new owner and parent are loaded once, before the loop, with First. A missing
                // row throws here and fails the whole request.
                if (displayedFields.Contains("ownerid"))
                {
                    int ownerId = Convert.ToInt32(RequestHelper.QueryForm(Request, "ownerid"));

                    newOwner = dc.Users.First(u => u.Id == ownerId);
                }

                if (displayedFields.Contains("parentid"))
                {
                    int parentId = Convert.ToInt32(RequestHelper.QueryForm(Request, "parentid"));

                    newParent = dc.Assets.First(e => e.Id == parentId);
                }

                DateTime now = DateTime.Now;
                foreach (var id in ids)
                {
                    try
                    {
                        var asset = dc.Assets.First(e => e.Id == id);

                        // Assets the user may not edit are collected for the message and left
                        // unchanged.
                        if (!asset.CanEdit(dc, Identity.Id))
                        {
                            noEditIds.Add(id);
                            continue;
                        }


                        if (newParent != null)
                        {

                            // When AssetService reports that the binding points back to the asset
                            // itself, the new parent is detached from its own parent and saved
                            // before the assignment.
                            if (new AssetService().IsBindingToSelf(dc, asset, newParent))
                            {
                                newParent.Parent = null;
                                dc.SubmitChanges();
                            }

                            asset.Parent = newParent;
                        }

                        if (newOwner != null)
                        {
                            asset.Owner = newOwner;
                        }

                        // The comment is changed only when the form listed it, and it goes through
                        // the same XSS helper as BeforeSubmit.
                        if (displayedFields.Contains("comment"))
                        {
                            asset.Comment = Common.Helpers.XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "comment"));
                        }

                        #region сохраняем выбранные доп. поля
                        foreach (var additionalFieldId in additionalFields)
                        {
                            var field = dc.AssetTypeFields.First(e => e.Id == additionalFieldId);

                            var displayedFieldKey = "field" + additionalFieldId;

                            var additionalFieldValue = RequestHelper.QueryForm(Request, displayedFieldKey) ?? "";


                            //преобразуем дату в часовой пояс системы
                            switch (field.FieldType)
                            {
                                case FieldType.Date:
                                    {
                                        // Dates are entered in the user's time zone and converted
                                        // to the server's local zone before being stored.
                                        additionalFieldValue = FormatHelper.ToServerTimeZone(additionalFieldValue, Identity.TimeZoneId,
                                            TimeZoneInfo.Local.Id);
                                        break;
                                    }
                                case FieldType.Numeric:
                                    {
                                        // Numbers are stored in invariant form, or as an empty
                                        // string when the input is not a number.
                                        additionalFieldValue = FormatHelper.ToInvariantNumberOrEmptyString(additionalFieldValue);
                                        break;
                                    }
                            }

                            var assetData = asset.Data;

                            // The field's element is found by its id attribute in invariant text.
                            // It is updated when found and appended when missing, so an asset of
                            // another type can gain the field.
                            var fieldElement =
                                assetData.Elements("field")
                                    .FirstOrDefault(
                                        e =>
                                            (e.Attribute("id").Value ==
                                             additionalFieldId.ToString(CultureInfo.InvariantCulture)));

                            if (fieldElement != null)
                            {
                                fieldElement.SetValue(additionalFieldValue);
                            }
                            else
                            {
                                assetData.Add(new XElement("field", new XAttribute("id", additionalFieldId), additionalFieldValue));
                            }

                            // Assigned as a new XElement rather than changed in place, so Data
                            // itself receives a new value.
                            asset.Data = new XElement(assetData);
                        }
                        #endregion

                        // The search string and name derive from the field data, so they are
                        // rebuilt after it changes.
                        asset.SearchString = asset.GenerateSearchString(Identity.TimeZoneId);

                        asset.Name = asset.GenerateName(Identity.TimeZoneId, null);
                        asset.EditorId = Identity.Id;
                        asset.Changed = now;

                        // Each asset is saved on its own, so assets saved earlier stay saved when
                        // a later one fails.
                        dc.SubmitChanges();
                    }
                    catch (Exception)
                    {
                        // A failing asset's Id is collected in okIds, which feeds the
                        // ChangeFieldsError part of the message.
                        okIds.Add(id);
                    }
                }

            }

            // Message order is fixed: the not-editable Ids, then a newline and tab, then the
            // failed Ids. For noEditIds [5, 8], the first part ends "5,8". When both lists are
            // empty, the FieldsChanged text is sent instead.
            if (noEditIds.Any())
            {
                errorMessage = ResourceHelper.GeneralResource("Asset", "ChangeFieldsCantEditError") + string.Join(",", noEditIds) + "\n\t";
            }

            if (okIds.Any())
            {
                errorMessage += ResourceHelper.GeneralResource("Asset","ChangeFieldsError") + string.Join(",", okIds);
            }

            if (String.IsNullOrEmpty(errorMessage))
            {
                errorMessage = ResourceHelper.GeneralResource("Asset", "FieldsChanged");
            }

            RenderJson(errorMessage);
        }

        protected override void ProcessTable()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Every table action uses one context with a long command timeout.
                dc.CommandTimeout = 1024;
                // The connection is opened explicitly, so the ReadCommitted transaction and every
                // query below run on the same connection.
                var connection = dc.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using (dc.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // Order matters: state and CustomInit fill State before columns and filters
                    // read it, and CustomFilter must run before PaginateAsset because it sets
                    // _queryForCount.
                    InitState(null);
                    CustomInit(dc);
                    CreateColumns(dc);
                    CreateFilterConditions(dc, false);
                    InitColumns();
                    InitFilter(false);
                    InitPaging();

                    var query = GenerateQuery(dc);
                    try
                    {
                        // Each stage receives the previous stage's query. Order works on what
                        // Search and CustomFilter produced, and paging comes last.
                        query = CustomFilter(dc, query);
                        query = FilterRows(dc, query);
                        query = Search(query, dc);
                        query = Order(dc, query);
                        query = PaginateAsset(dc, query, _queryForCount);
                    }
                    catch (System.Linq.Dynamic.Core.Exceptions.ParseException ex)
                    {
                        // A state that fails to parse is reported and replaced by the default
                        // state, which is saved for the user. The page then renders empty rather
                        // than failing again on the next load.
                        ViewData.Exceptions.Add(ex);
                        State = DefaultState;
                        StateInitializer.SetState(Name + ActionKey, State, Identity.Id, null, false);
                        query = query.Where(q => false);
                    }

                    try
                    {
                        ConvertQueryToResult(dc, query);
                    }
                    catch (Exception)
                    {
                    }

                    // The page is materialized here and turned into the DataTable through RowAdded
                    // and PrepareDataTable.
                    var result = ConvertQueryToResult(dc, query);
                    var dataTable = CreateDataTable(dc, result);
                    var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
                    ViewData["AllowPopupSave"] = allowPopupSave;

                    // Excel export ends the action before state saving and rendering.
                    if (ViewData.ContainsKey("excel"))
                    {
                        ExportTable(dataTable);
                        return;
                    }

                    // State is saved here only when the table state asks to save from a popup.
                    if (TableState.SaveFromPopup)
                    {
                        SaveState(true, TableState.SaveFromPopup);
                    }

                    ViewData["StateId"] = TableState.StateId;
                    ViewData["CountOnPage"] = dataTable.Rows.Count;
                    ViewData["Entities"] = query;
                    ViewData["DataTable"] = dataTable;
                    RenderTable(result);
                }
            }
        }

        protected System.Linq.IQueryable<Domain.Models.Asset> PaginateAsset(AlraNixDataContext dc,
            System.Linq.IQueryable<Domain.Models.Asset> query,
            System.Linq.IQueryable<Domain.Models.Asset> queryForCount)
        {

            // Only Ids are counted, which keeps the count query light.
            var queryForPaginate = query.Select(x => x.Id);

            // The TASK mode check runs only for the select action when _queryForCount was set; any
            // other case yields an empty string and the normal count.
            var serviceid = Action == "select" && queryForCount != null
                ? (!string.IsNullOrEmpty(State["tb_select_mode"])
                    ? State["tb_select_mode"].ToUpper()
                    : "none")
                : "";

            if (serviceid == "TASK")
            {
                queryForPaginate = queryForCount.Select(x => x.Id).Distinct();
            }

            // In TASK selection mode, the total is the distinct Ids of the count query, while the
            // rows shown still come from the page query.
            Count = queryForPaginate.Count();


            if (!ViewData.ContainsKey("excel"))
            {
                // With Count 45 and PageSize 20, PageCount becomes 3. When Count fits on one page,
                // PageCount keeps the value it already had.
                if (Count > PageSize)
                    PageCount = (int)Math.Ceiling((double)Count / PageSize);

                // A page number that is out of range or not positive is reset to the first page.
                if (Page > PageCount || Page <= 0)
                    Page = 1;
            }
            else
            {
                // Excel takes everything on one page of up to 65500 rows.
                Page = 1;
                PageCount = 1;
                PageSize = 65500;
            }

            ViewData["Page"] = Page;
            ViewData["PageCount"] = PageCount;
            ViewData["Count"] = Count;
            ViewData["PageSize"] = PageSize;

            // Page is 1-based, so page 3 of 20 skips 40 rows.
            if (PageSize > 0)
                query = query.Skip((Page - 1) * PageSize).Take(PageSize);
            return query;
        }

        public void CheckUniqueIdentification()
        {
            // The parameter name is read as it stands. A missing id parses to 0, so every asset
            // counts when checking the number.
            string indetification = RequestHelper.QueryForm(Request, "indetification");
            var currentAssetId = 0;
            int.TryParse(RequestHelper.QueryForm(Request, "id"), out currentAssetId);
            using (var context = new AlraNixDataContext())
            {
                var setting = context.Settings.FirstOrDefault(s => s.Key.Equals("UniqueIdentificator"));

                // When the unique-number setting is on, the answer is true only if no other asset
                // already uses this inventory number. When it is off, the answer is always true.
                if (setting != null && setting.Value.ToUpperInvariant() == "TRUE")
                {
                    RenderJson(!context.Assets.Any(a => a.InventoryNumber.Equals(indetification) && a.Id != currentAssetId));

                    return;
                }
                RenderJson(true);
            }
        }

        public void displayproperyasset()
        {
            var typeid = 0;
            int.TryParse(RequestHelper.QueryForm(Request, "typeid"), out typeid);
            // A missing or invalid typeid, or an unknown type, gives no response body.
            if (typeid == 0) return;

            using (var context = new AlraNixDataContext())
            {
                var type = context.AssetTypes.FirstOrDefault(t => t.Id == typeid);
                if (type == null) return;

                RenderJson(new
                {
                    success = true,
                    displayInventoryNumber = type.DisplayInventoryNumber,
                    displayParentField = type.DisplayParentField
                });
            }
        }

        public void DeleteCheck()
        {
            using (var dc = new AlraNixDataContext())
            {
                int[] ids;
                // Ids are parsed as in Delete, except that a single invalid Id becomes 0 without
                // an error.
                if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
                {
                    ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                }
                else
                {
                    ids = new int[1];
                    int.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]);
                }

                // Tells the client whether any selected asset has children, so it can ask about
                // withChildren before calling Delete.
                var flag = dc.Assets.Any(a => a.ParentId != null && ids.Contains(a.ParentId.Value));

                RenderJson(new
                {
                    hasChildren = flag
                });
            }
        }
    }
}
