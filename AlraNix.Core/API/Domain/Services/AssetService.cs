/*
 * Serves assets to API callers as paged, field-filtered dynamic objects or single AssetView
 * records, and creates or updates assets from dynamic JSON payloads. GetAll chooses a source
 * query, either ranked task suggestions or the domain asset service, pages it with Paginate and
 * the Page, PageSize, Count and CountOnPage members, then projects each asset. Create and Update
 * both collect "FieldN" members of the payload into an id-to-string map and turn it into the
 * asset's XML Data, normalising dates and numbers. They then regenerate the name and search
 * string, link services, and submit. Both finish by calling Get, so callers receive the same shape
 * a read returns.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    public class AssetService : BaseService, IAssetService
    {
        /// <summary>
        /// Used only by FindAssetsForTask, to get the ranked asset suggestions for task hint mode.
        /// </summary>
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;
        private readonly AlraNix.Domain.Services.IAssetService _alraNixAssetService;

        public AssetService(AlraNix.Domain.Services.IAssetService alraNixAssetService, AlraNix.Domain.Services.ITaskService alraNixTaskService)
        {
            _alraNixAssetService = alraNixAssetService;
            _alraNixTaskService = alraNixTaskService;
        }

        /// <summary>
        /// Fields is a comma-separated list of AssetView property names. Spaces are removed, so
        /// "Name, Path" works. Null selects every property, names are matched case-sensitively,
        /// unknown names are ignored, and Id is always emitted.
        /// </summary>
        public AssetListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid, string fields, string search, int pagesize, int page, bool isTaskHintMode = false)
        {
            // Hint mode takes effect only when serviceid is positive. Otherwise the domain service
            // filters by service and search text.
            IQueryable<Asset> assets = (serviceid > 0 && isTaskHintMode) ? FindAssetsForTask(dc, principal, serviceid, search) : _alraNixAssetService.GetAll(dc, serviceid, search);
            var identity = principal.Identity as IAlraNixIdentity;

            var list = fields == null ? typeof(AssetView).GetProperties().Select(x => x.Name).ToList() : fields.Replace(" ", "").Split(',').ToList();
            var withInventoryNumber = list.Contains("InventoryNumber");
            var withName = list.Contains("Name");
            var withTypeId = list.Contains("TypeId");
            var withParentId = list.Contains("ParentId");
            var withPath = list.Contains("Path");
            var withTypeName = list.Contains("TypeName");
            var withFullParentName = list.Contains("FullParentName");
            var withOwnerId = list.Contains("OwnerId");
            var withData = list.Contains("Data");
            var withChanged = list.Contains("Changed");

            // The total is counted before paging. Skip then uses the 1-based Page, so Page 3 with
            // PageSize 20 skips 40 rows and takes 20.
            Paginate(assets.Count(), pagesize, page);
            var selectAssets = assets.Skip((Page - 1) * PageSize).Take(PageSize);

            var assetsCollection = new List<dynamic>();

            foreach (var item in selectAssets)
            {
                // An ExpandoObject is used so that each result carries only the members the caller
                // asked for.
                dynamic asset = new ExpandoObject();
                asset.Id = item.Id;

                if (withInventoryNumber)
                    asset.InventoryNumber = item.InventoryNumber;
                if (withName)
                    asset.Name = Regex.Replace(item.GenerateFullName(), "<[^>]+>", "").Trim();
                if (withTypeId)
                    asset.TypeId = item.TypeId;
                if (withParentId)
                    asset.ParentId = item.ParentId;
                if (withPath)
                    asset.Path = item.Path;
                if (withTypeName)
                    asset.TypeName = item.AssetType.Name;

                // Breadcrumbs are computed even when FullParentName is not requested, and null
                // breadcrumbs become an empty string. For a child asset, the parent name is
                // everything before the last " / ", so "Office / Floor 2 / PC" gives "Office /
                // Floor 2". Without a separator the whole string is kept, and root assets get
                // null.
                var breadcrumbs = Regex.Replace(item.Breadcrumbs ?? "", "<[^>]+>", "").Trim();
                var lastIndexOfSlash = -1;

                if (item.ParentId != null)
                {
                    lastIndexOfSlash = breadcrumbs.LastIndexOf(" / ", StringComparison.Ordinal);
                }

                if (withFullParentName)
                    asset.FullParentName = item.ParentId != null ? breadcrumbs.Substring(0, lastIndexOfSlash > -1 ? lastIndexOfSlash : breadcrumbs.Length) : null;
                if (withOwnerId)
                    asset.OwnerId = item.OwnerId;
                // Converts the stored time into the caller's time zone. The identity is read with
                // "as", so it must implement IAlraNixIdentity whenever Changed is requested.
                if (withChanged)
                    asset.Changed = FormatHelper.ConvertToTimeZone(item.Changed, identity.TimeZoneId);
                if (withData && item.Data != null)
                {
                    // ReadInnerXml on the root returns its child field elements as a string,
                    // without the enclosing data element.
                    XmlReader reader = item.Data.CreateReader();
                    reader.MoveToContent();
                    asset.Data = reader.ReadInnerXml();
                }

                assetsCollection.Add(asset);

                // Counts the items actually returned, which can be fewer than PageSize on the last
                // page.
                CountOnPage++;
            }

            var pg = new Paginator()
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            return new AssetListView()
            {
                Assets = assetsCollection,
                Paginator = pg
            };
        }

        /// <summary>
        /// The task service returns ranked suggestions whose data carries asset ids; a null search
        /// becomes empty text. Every matching asset is loaded in one query, then sorted in memory
        /// by its position in the id array, so the suggestion ranking survives. The result is an
        /// in-memory queryable, so GetAll's Count, Skip and Take run on objects.
        /// </summary>
        public IQueryable<Asset> FindAssetsForTask(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceId, string searchString = "")
        {
            var identity = principal.Identity as IAlraNixIdentity;
            // Each suggestion's data must be a SuggestionBaseData, or the cast throws.
            int[] assetIds = _alraNixTaskService.FindAssets(dc, searchString ?? "", serviceId, identity, true).Select(x => ((SuggestionBaseData)x.data).id).ToArray();

            return dc.Assets.Where(x => assetIds.Contains(x.Id)).ToList().AsQueryable().OrderBy(x => Array.IndexOf(assetIds, x.Id));
        }

        /// <summary>
        /// Throws ArgumentException when the domain service finds no asset with this id. Otherwise
        /// it fills every AssetView property, using the same tag stripping, parent-name and
        /// time-zone rules as GetAll, and leaves Data unset when the asset has none.
        /// </summary>
        public AssetView Get(AlraNixDataContext dc, IAlraNixPrincipal principal, int id)
        {
            var assetFromService = _alraNixAssetService.Get(dc, id);

            if (assetFromService == null)
            {
                throw new ArgumentException("Нет актива с таким идентификатором");
            }

            var identity = principal.Identity as IAlraNixIdentity;

            var breadcrumbs = Regex.Replace(assetFromService.Breadcrumbs ?? "", "<[^>]+>", "").Trim();
            int lastIndexOfSlash = -1;

            if (assetFromService.ParentId != null)
            {
                lastIndexOfSlash = breadcrumbs.LastIndexOf(" / ", StringComparison.Ordinal);
            }


            var asset = new AssetView()
            {
                FullParentName = assetFromService.ParentId != null ? breadcrumbs.Substring(0, lastIndexOfSlash > -1 ? lastIndexOfSlash : breadcrumbs.Length) : null,
                Id = assetFromService.Id,
                InventoryNumber = assetFromService.InventoryNumber,
                Name = Regex.Replace(assetFromService.GenerateFullName(), "<[^>]+>", "").Trim(),
                OwnerId = assetFromService.OwnerId,
                ParentId = assetFromService.ParentId,
                Path = assetFromService.Path,
                TypeId = assetFromService.TypeId,
                TypeName = assetFromService.AssetType.Name,
                Changed = FormatHelper.ConvertToTimeZone(assetFromService.Changed, identity.TimeZoneId)
            };

            if (assetFromService.Data != null)
            {
                XmlReader reader = assetFromService.Data.CreateReader();
                reader.MoveToContent();
                asset.Data = reader.ReadInnerXml();
            }

            return asset;
        }

        /// <summary>
        /// Checks run in order: parse the type id, require a non-empty inventory number, require an
        /// existing type, and require the payload to be a dynamic object backed by a JObject. Any
        /// failure throws ArgumentException before anything is written.
        /// </summary>
        public AssetView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic assetEdit)
        {
            int? typeId = null;

            typeId = ObjectHelpers.DynamicToNullableInt32(assetEdit.TypeId);
            // The lookup runs before the checks; a null type id simply matches no type.
            var assetType = dc.AssetTypes.SingleOrDefault(x => x.Id == typeId);

            string inventoryNumber = assetEdit.InventoryNumber ?? "";

            if (string.IsNullOrEmpty(inventoryNumber))
            {
                throw new ArgumentException("Актив не может быть создан без инвентарного номера");
            }

            if (typeId == null || assetType == null)
            {
                throw new ArgumentException("Актив не может быть создан без типа");
            }

            var metaAssetEdit = assetEdit as IDynamicMetaObjectProvider;

            if (!(assetEdit is IDynamicMetaObjectProvider))
            {
                throw new ArgumentException();
            }

            var meta = metaAssetEdit?.GetMetaObject(Expression.Constant(metaAssetEdit));

            var memberNames = meta?.GetDynamicMemberNames();

            if (!(meta?.Value is JObject dynamicCollection))
            {
                throw new ArgumentException();
            }

            var assetTypeFieldValues = new Dictionary<int, string>();

            // Members whose names start with "field", in any case, are read as type-field values:
            // "Field12" maps to id 12, while "FieldX" is skipped. If two members such as "Field12"
            // and "field12" parse to the same id, Dictionary.Add throws.
            foreach (var item in (memberNames as string[] ?? memberNames.ToArray()).Where(x => x.ToUpper().StartsWith("FIELD")))
            {
                if (int.TryParse(item.Remove(0, 5), out var id))
                {
                    assetTypeFieldValues.Add(id, dynamicCollection.GetValue(item).ToString());
                }
            }

            // A direct cast, so an identity that is not IAlraNixIdentity throws
            // InvalidCastException here.
            var identity = (IAlraNixIdentity)principal.Identity;

            // Without the "viewusers" role, the creator becomes the owner. With it, the payload's
            // OwnerId is used, falling back to the creator. Data gets one field element per
            // non-file type field, in the type's order. Fields with no submitted value get empty
            // text. Dates are moved from the user's zone to the server's local zone, and numbers
            // are normalised to invariant form or emptied. Values whose ids are not fields of this
            // type are dropped.
            var asset = new Asset
            {
                TypeId = typeId.Value,
                InventoryNumber = inventoryNumber,
                ParentId = ObjectHelpers.DynamicToNullableInt32(assetEdit.ParentId),
                IsArchive = assetEdit.IsArchive ?? false,
                Created = DateTime.Now,
                Changed = DateTime.Now,
                CreatorId = identity.Id,
                EditorId = identity.Id,
                OwnerId = !principal.IsInRole("viewusers") ? identity.Id : ObjectHelpers.DynamicToNullableInt32(assetEdit.OwnerId) ?? identity.Id,
                Data = new XElement("data",
                    assetType.AssetTypeFields.Where(atf => atf.FieldTypeId != (int)FieldType.File).Select(f =>
                        new XElement("field",
                            new XAttribute("id", f.Id),
                            new XText(!assetTypeFieldValues.ContainsKey(f.Id) ? "" :
                                f.FieldType == FieldType.Date ? FormatHelper.ToServerTimeZone(assetTypeFieldValues[f.Id], identity.TimeZoneId, TimeZoneInfo.Local.Id) :
                                    f.FieldType == FieldType.Numeric ? FormatHelper.ToInvariantNumberOrEmptyString(assetTypeFieldValues[f.Id]) : assetTypeFieldValues[f.Id])))),
                Comment = assetEdit.Comment,
                AssetType = assetType
            };

            // Only ids of services that exist are linked, and unknown ids are ignored. A null
            // conversion result is treated as an empty list.
            if (assetEdit.ServiceIds != null)
            {
                int[] serviceIds = ObjectHelpers.DynamicToInt32Array(assetEdit.ServiceIds) ?? new int[0];

                var serviceAssets = dc.Services.Where(s => serviceIds.Contains(s.Id)).Select(s => s.Id).ToList().Select(s => new ServiceAsset() { ServiceId = s }).ToList();

                asset.ServiceAssets.AddRange(serviceAssets);
            }

            // Runs after ParentId, Data and AssetType are set, so the generated name and search
            // string see the final values.
            asset.SearchString = asset.GenerateSearchString(identity.TimeZoneId);
            asset.Name = asset.GenerateName(identity.TimeZoneId);

            dc.Assets.Add(asset);

            // Submitting assigns the new asset's Id, which the lookup below needs.
            dc.SubmitChanges();

            try
            {
                // Reload refreshes the entity from the database, and detaching stops it being
                // tracked before Get reads the asset by id. If this step fails, the asset is
                // already saved; the error is rethrown as a plain Exception carrying only the
                // inner message.
                dc.Entry(asset).Reload();
                dc.Entry(asset).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

                return Get(dc, principal, asset.Id);
            }
            catch (Exception e)
            {
                throw new Exception("Возникла ошибка при возврате созданного актива. Причина: " + e.Message);
            }
        }

        /// <summary>
        /// A partial update: only payload members that are present and non-null change the asset.
        /// The Id must parse as an integer from its string form, and CanEdit must allow the caller,
        /// otherwise an exception is thrown.
        /// </summary>
        public AssetView Update(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic assetEdit)
        {
            var assetId = 0;

            if (assetEdit.Id == null || !int.TryParse(assetEdit.Id.ToString(), out assetId))
            {
                throw new Exception("The asset is not found");
            }

            var asset = dc.Assets.FirstOrDefault(x => x.Id == assetId);

            if (asset == null)
            {
                throw new Exception("The asset is not found");
            }

            var identity = (IAlraNixIdentity)principal.Identity;

            if (!asset.CanEdit(dc, identity.Id))
            {
                throw new ArgumentException("You can't edit this asset");
            }

            // An absent ParentId leaves the parent unchanged, because parentChanged also requires
            // assetEdit.ParentId to be non-null.
            int? parentId = ObjectHelpers.DynamicToNullableInt32(assetEdit.ParentId);

            var metaAssetEdit = assetEdit as IDynamicMetaObjectProvider;

            if (!(assetEdit is IDynamicMetaObjectProvider))
            {
                throw new ArgumentException();
            }

            var meta = metaAssetEdit?.GetMetaObject(Expression.Constant(metaAssetEdit));

            var memberNames = meta?.GetDynamicMemberNames();

            if (!(meta?.Value is JObject dynamicCollection))
            {
                throw new ArgumentException();
            }

            var assetTypeFieldValues = new Dictionary<int, string>();

            foreach (var item in (memberNames as string[] ?? memberNames.ToArray()).Where(x => x.ToUpper().StartsWith("FIELD")))
            {
                if (int.TryParse(item.Remove(0, 5), out var id))
                {
                    assetTypeFieldValues.Add(id, dynamicCollection.GetValue(item).ToString());
                }
            }


            bool parentChanged = assetEdit.ParentId != null && parentId != asset.ParentId;

            if (parentChanged)
            {
                asset.ParentId = parentId;
            }

            var inventoryNumber = assetEdit.InventoryNumber;

            if (inventoryNumber != null)
            {
                asset.InventoryNumber = assetEdit.InventoryNumber;
            }

            var isArchive = assetEdit.IsArchive;

            if (isArchive != null)
            {
                asset.IsArchive = assetEdit.IsArchive;
            }

            var comment = assetEdit.Comment;

            if (comment != null)
            {
                asset.Comment = assetEdit.Comment;
            }

            var owner = assetEdit.OwnerId;

            // The owner can be reassigned only by callers in the "viewusers" role; other callers'
            // OwnerId values are ignored.
            if (principal.IsInRole("viewusers") && owner != null)
            {
                asset.OwnerId = ObjectHelpers.DynamicToNullableInt32(owner);
            }

            // Field values trigger a rebuild only when at least one was submitted. An asset
            // without Data gets the full XML document built the same way Create builds it.
            // Otherwise the submitted values are merged into the existing fields.
            if (assetTypeFieldValues.Any())
            {
                if (asset.Data == null)
                {
                    asset.Data = new XElement("data",
                        asset.AssetType.AssetTypeFields.Where(atf => atf.FieldTypeId != (int)FieldType.File).Select(f =>
                            new XElement("field",
                                new XAttribute("id", f.Id),
                                new XText(!assetTypeFieldValues.ContainsKey(f.Id) ? "" :
                                    f.FieldType == FieldType.Date
                                        ? FormatHelper.ToServerTimeZone(assetTypeFieldValues[f.Id], identity.TimeZoneId, TimeZoneInfo.Local.Id)
                                        : f.FieldType == FieldType.Numeric ? FormatHelper.ToInvariantNumberOrEmptyString(assetTypeFieldValues[f.Id]) : assetTypeFieldValues[f.Id])
                                    )));
                }
                else
                {
                    var newData = asset.Data;

                    foreach (var newProp in assetTypeFieldValues)
                    {
                        var atf = asset.AssetType.AssetTypeFields.FirstOrDefault(x => x.Id == newProp.Key);

                        if (atf == null)
                        {
                            continue;
                        }

                        // Besides the date and numeric handling, a Bool value other than exactly
                        // "True" is stored as empty, so "true" or "False" both become "".
                        var value = atf.FieldType == FieldType.Date ? FormatHelper.ToServerTimeZone(newProp.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id) : atf.FieldType == FieldType.Numeric ? FormatHelper.ToInvariantNumberOrEmptyString(newProp.Value) :
                            atf.FieldType == FieldType.Bool && newProp.Value != "True" ? "" : newProp.Value;

                        var element = newData.Elements("field")
                            .FirstOrDefault(x => x.Attributes().Any(a => a.Name == "id" && a.Value == newProp.Key.ToString()));

                        // A field with no existing element is appended; an existing element has
                        // its text replaced. Fields that were not submitted keep their stored
                        // values.
                        if (element == null)
                        {
                            newData.Add(new XElement("field",
                                new XAttribute("id", newProp.Key),
                                new XText(value)));
                        }
                        else
                        {
                            element.SetValue(value);
                        }
                    }

                    // Data is assigned a new XElement built from the merged tree rather than the
                    // same instance that was edited.
                    asset.Data = new XElement(newData);
                }
            }

            // Если поменяли родителя или поля сработали, то меняется имя актива и строка поиска
            if (parentChanged || assetTypeFieldValues.Any())
            {
                asset.SearchString = asset.GenerateSearchString(identity.TimeZoneId);
                asset.Name = asset.GenerateName(identity.TimeZoneId);
            }

            if (assetEdit.ServiceIds != null)
            {
                int[] serviceIds = ObjectHelpers.DynamicToInt32Array(assetEdit.ServiceIds) ?? new int[0];

                // Only services that exist and are not yet linked to this asset are added.
                // Existing links are never removed, so omitting an id from ServiceIds leaves that
                // link in place.
                var serviceAssets = dc.Services.Where(s => serviceIds.Contains(s.Id) && !s.ServiceAssets.Any(sa => sa.AssetId == asset.Id)).Select(s => s.Id).ToList().Select(s => new ServiceAsset() { ServiceId = s }).ToList();

                asset.ServiceAssets.AddRange(serviceAssets);
            }

            // Changed and EditorId are stamped, and the data is submitted, only when the change
            // set holds updates or inserts. An update that changes nothing keeps the old timestamp
            // and editor.
            var changeSet = dc.GetChangeSet();

            if (changeSet.Updates.Count > 0 || changeSet.Inserts.Count > 0)
            {
                asset.Changed = DateTime.Now;
                asset.EditorId = identity.Id;

                dc.SubmitChanges();
            }

            try
            {
                // Re-reads the asset through Get, so the response reflects the saved state in the
                // same shape as a read.
                return Get(dc, principal, asset.Id);
            }
            catch (Exception e)
            {
                throw new Exception("Возникла ошибка при возврате созданного актива. Причина: " + e.Message);
            }
        }
    }
}
