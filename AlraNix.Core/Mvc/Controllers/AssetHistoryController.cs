/*
 * Shows the change history of one asset as a table in a popup window. List reads the asset id into
 * the shared AssetId field before calling base.List, and each overridden hook reads that field.
 * CustomInit keeps the id in the session and hands the asset to the view, and CustomFilter limits
 * history rows to it. CreateColumns adds one column per field of the asset's current type, and
 * RowAdded fills those columns. ConvertQueryToResult loads the filtered rows into memory and turns
 * each one into an AssetHistoryDetails with its field values already computed.
 */
#region Using directives
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AlraNix.Domain.ViewModels;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using Column = AlraNix.Common.Table.Column;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Web.Infrastructure.Controller;
using System.Linq.Expressions;
using System;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using Settings = AlraNix.Common.Settings;

#endregion

namespace AlraNix.Mvc.Controllers
{
    [Security]
    [AllowedTariffAttribute("SaaSPlus")]
    public class AssetHistoryController : TableController<AlraNixDataContext, AssetHistory>
    {
        /// <summary>
        /// Id of the asset whose history is listed; it stays 0 when neither the request nor the
        /// session yields a number.
        /// </summary>
        protected int AssetId;

        public AssetHistoryController() : base()
        {
            ConfiguratorPath = "~/xml/assethistory.xml";
        }

        public void List(string assetId)
        {
            // A missing or non-numeric id leaves AssetId at 0, and CustomInit then takes the asset
            // last listed from the session.
            int.TryParse(assetId, out AssetId);
            RegisterScript("assethistory/assethistory.js");
            RegisterStylesheet("history.css");
            LayoutPath = "~/views/layouts/popup.haml";
            base.List();
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // The table's own links (sort, search, Columns, Filter, Excel) carry no asset id, so the
            // asset of the list is kept in the session for them.
            if (AssetId == 0)
                int.TryParse(Session.GetString("tb_assethistoryid"), out AssetId);
            Session.SetString("tb_assethistoryid", AssetId.ToString());
            // SingleOrDefault gives null when no asset has this id, so the view may receive a null
            // asset.
            var assset = dc.Assets.SingleOrDefault(t => t.Id == AssetId);
            ViewData["asset"] = assset;
            ViewData["timezoneid"] = Identity.TimeZoneId;
            ViewData["trackchanges"] = true;
        }

        protected override IQueryable<AssetHistory> CustomFilter(AlraNixDataContext dc, IQueryable<AssetHistory> query)
        {
            // Only history records of the current asset reach the table, and the query stays
            // deferred here.
            return query.Where(q => q.AssetId == AssetId);
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<AssetHistory> query)
        {
            // The database time zone is used only when the user has none, and this combined value
            // feeds the field values alone; the date properties below use the user's zone as it
            // is.
            string timeZoneId = Settings.DBSettings["TimeZone"];
            string userTimeZoneId = Identity.TimeZoneId ?? timeZoneId;
            // Caches parent asset names by ParentId across all rows, so each parent is looked up
            // once; a ParentId of 0 is never looked up and gives an empty position name.
            var parentsNames = new Dictionary<int, string>();

            // ToList runs the query first because the projection calls GetAttribute and builds
            // dictionaries for each row; AsQueryable then only wraps the in-memory list.
            return query.ToList().Select(a =>
                                         {
                                             IEnumerable<AssetTypeField> fields = a.AssetType.AssetTypeFields.AsEnumerable();
                                             // Values are keyed by field id and use the field set
                                             // of the type stored on this history row; file fields
                                             // get an empty string here and are filled in RowAdded
                                             // from the stored file data.
                                             Dictionary<int, string> fieldsComputed = a.AssetType.AssetTypeFields
                                                  .ToDictionary(p => p.Id, p => p.FieldType != FieldType.File
                                                                        ? a.Asset.GetAttribute(a.AssetId, p, "", userTimeZoneId, a.Data, a.Asset.AssetFiles.AsEnumerable(), true, true)
                                                                        : "");

                                             if(!parentsNames.ContainsKey(a.ParentId) && a.ParentId != 0)
                                             {
                                                 // A parent id with no matching asset is cached with
                                                 // a null name.
                                                 parentsNames.Add(a.ParentId, dc.Assets.FirstOrDefault(p => p.Id == a.ParentId)?.Name);
                                             }

                                             // A missing creator or editor shows the system name,
                                             // a missing owner shows nothing, and the archive flag
                                             // shows the localized Yes or an empty string.
                                             return new AssetHistoryDetails
                                                    {
                                                        PositionName
                                             = parentsNames.ContainsKey(a.ParentId)
                                                   ? parentsNames[a.ParentId]
                                                   : "",
                                                        AssetId = a.AssetId,
                                                        AssetTypeId = a.TypeId,
                                                        TypeName = a.AssetType.Name,
                                                        Name = a.Name,
                                                        Changed = a.Changed.ConvertToTimeZone(Identity.TimeZoneId),
                                                        Comment = a.Comment,
                                                        Created = a.Created.ConvertToTimeZone(Identity.TimeZoneId),
                                                        LastSyncDate = a.LastSyncDate.ConvertToTimeZone(Identity.TimeZoneId),
                                                        CreatorName = a.Creator == null ? "AlraNix" : a.Creator.Name,
                                                        EditorName = a.Editor == null ? "AlraNix" : a.Editor.Name,
                                                        OwnerName = a.Owner == null ? "" : a.Owner.Name,
                                                        InventoryNumber = a.InventoryNumber,
                                                        IsArchive = a.IsArchive ? ResourceHelper.GeneralResource("Common.Yes") : "",
                                                        Data = a.Data,
                                                        FieldsComputed = fieldsComputed,
                                                        Fields = fields,
                                                        EventLinks = a.LinkEvents
                                                    };
                                         }).AsQueryable();
        }

        /// <summary>
        /// Adds one column per field of the asset's current type after the base columns and names
        /// each by field id, so field 17 gives the column field17, the same key RowAdded writes to.
        /// </summary>
        protected override void CreateColumns(AlraNixDataContext dc)
        {
            base.CreateColumns(dc);
            // A missing asset yields no field columns, like the null asset in CustomInit.
            var popupAsset = dc.Assets.FirstOrDefault(a => a.Id == AssetId);
            var fields = popupAsset == null ? Enumerable.Empty<AssetTypeField>() : popupAsset.AssetType.AssetTypeFields.AsEnumerable();
            foreach (var field in fields)
            {
                var column = new Column(string.Format("field{0}", field.Id), field.Name) { SortAlias = null };
                Columns.Add(column);
            }
        }

        protected override void RowAdded(AlraNixDataContext dc, object _entity, ref DataRow dr)
        {
            var entity = (AssetHistoryDetails)_entity;
            // First expects the asset to exist; its current type fields decide which cells are
            // written, matching the columns from CreateColumns.
            var asset = dc.Assets.First(a => a.Id == AssetId);
            foreach (AssetTypeField field in asset.AssetType.AssetTypeFields)
            {
                string fieldName = string.Format("field{0}", field.Id);

                //выделяем из Data информацию для файлового поля. Отображаем имя прикрепленного файла.
                if (field.FieldType == FieldType.File)
                {
                    //после прикрепления файл может быть удален, тогда и данных для поля в БД может не существовать
                    var attributeData = entity.GetAttribute(field.Id).Split('|');
                    // File data is expected as an id and a name split by a bar, so 42|report.pdf
                    // gives the file id 42 and the name report.pdf; any other shape leaves the
                    // cell unset.
                    if (attributeData.Count() == 2)
                    {
                        var fileName = attributeData[1];
                        // Only the asset's first attached file is compared with the stored file
                        // id.
                        if (asset.AssetFiles.FirstOrDefault() != null)
                        {
                            //если прикрепленный файл в записи и у объекта файл - тот же, выводим текущее значение, чтобы отображалось корректное имя файла, если оно изменилось
                            if(attributeData[0] == asset.AssetFiles.First().Id.ToString())
                            {
                                fileName = asset.GetAttribute(field.Id);
                            }
                        }
                        dr[fieldName] = fileName;
                    }
                }
                else
                {
                    //остальные типы полей берем их ранее вычисленных значений
                    // The column check keeps a field added after the columns were built from
                    // failing the row.
                    if (dr.Table.Columns.Contains(fieldName) && entity.FieldsComputed.ContainsKey(field.Id))
                    {
                        // The value comes from ConvertQueryToResult, so a field absent from that
                        // row's type leaves the cell unset.
                        var value = entity.FieldsComputed[field.Id];
                        dr[fieldName] = value;
                    }
                }
            }
        }
    }
}
