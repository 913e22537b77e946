/*
 * Serves asset types to API callers in two shapes. GetAll pages through the list, optionally
 * hiding archived types, and returns only the fields the caller asked for. Get returns one type in
 * full, with its fields. GetAll calls the inherited Paginate first and then reads the paging
 * values Page, PageSize, Count, PageCount and CountOnPage from the base class. In both methods the
 * image URL is the asset-type image folder URL followed by the stored Image16 value.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public class AssetTypeService : BaseService, IAssetTypeService
    {
        public AssetTypeListView GetAll(AlraNixDataContext dc, IAlraNixIdentity identity, string include = null, string fields = null, bool archive = false, int pagesize = 25, int page = 1)
        {
            var baseURL = ApiUrlHelper.GetBaseUrl();
            var assetTypes = dc.AssetTypes.AsQueryable();

            // Показывать ли архивные типы
            assetTypes = assetTypes.Where(x => archive || (!archive && !x.IsArchive));

            // Отбираем только те поля которые в запросе. Params example - "?fields=name,externalId,image16Url"
            var selectedFields = new List<string>();
            // Spaces are stripped before splitting, so "Name, ExternalId" gives ["Name",
            // "ExternalId"]; with no fields parameter every AssetTypeView property name is used.
            if (fields != null)
                selectedFields = fields.Replace(" ", "").Split(',').ToList();
            else
                selectedFields = typeof(AssetTypeView).GetProperties().Select(x => x.Name).ToList();

            // These flags decide which members each output object gets; Id is added whatever was
            // requested.
            var nameFieldIsPresened = selectedFields.Contains("Name") ? true : false;
            var externalIdFieldIsPresent = selectedFields.Contains("ExternalId") ? true : false;
            var isArchiveFieldIsPresent = selectedFields.Contains("IsArchive") ? true : false;
            var image16UrlFieldIsPresent = selectedFields.Contains("Image16Url") ? true : false;
            var inventoryNumberInName = selectedFields.Contains("InventoryNumberInName") ? true : false;

            // Image16Url is built from the stored Image16 value, so Image16 must be in the
            // projection whenever the URL is requested.
            if (image16UrlFieldIsPresent)
                selectedFields.Add("Image16");
            // Удаляем дубликаты из списка полей
            selectedFields = selectedFields.Distinct().ToList();

            // Ordering happens before projection and paging, so pages follow SortOrder; the rows
            // are cast to dynamic so the loop can read members by name at runtime.
            var assetTypesSelectedField = assetTypes.OrderBy(x => x.SortOrder).SelectDynamic(selectedFields).Cast<dynamic>();

            // The total comes from the filtered query, so archived rows are left out of the count
            // when archive is false.
            Paginate(assetTypes.Count(), pagesize, page);
            // With Page 3 and PageSize 25 this skips 50 rows and takes the next 25.
            var topClients = assetTypesSelectedField.Skip((Page - 1) * PageSize).Take(PageSize);

            // Получаем только те поля данные, которые запрошены для этого заполняем ObjectDinamic
            var assetTypesObjDynContent = new List<Object>();
            string image16Folder = ApiUrlHelper.GetAssetTypesImageFolderUrl(baseURL);
            foreach (var topClient in topClients)
            {
                // This counts rows actually returned, so on a last page holding 10 of 60 rows it
                // becomes 10.
                CountOnPage++;
                dynamic expando = new ExpandoObject();
                expando.Id = topClient.Id; // Поле Id добавляется обзательно для разпознавания обьектов в таблице на стороне клиента

                if (nameFieldIsPresened)
                    expando.Name = topClient.Name;
                if (inventoryNumberInName)
                    expando.InventoryNumberInName = topClient.InventoryNumberInName;
                if (isArchiveFieldIsPresent)
                    expando.IsArchive = topClient.IsArchive;
                if (image16UrlFieldIsPresent)
                    expando.Image16Url = image16Folder + topClient.Image16;
                if (externalIdFieldIsPresent)
                    expando.ExternalId = topClient.ExternalId;
                assetTypesObjDynContent.Add(expando);
            }

            // The paginator is filled from the inherited paging state set by Paginate and the loop
            // above.
            var paginator = new Paginator { Count = Count, Page = Page, PageCount = PageCount, PageSize = PageSize, CountOnPage = CountOnPage };
            return new AssetTypeListView { Paginator = paginator, AssetTypes = assetTypesObjDynContent };
        }
        /// <summary>
        /// Looks up a type by id with no archive filter and throws if no type has that id; the view
        /// always carries every field.
        /// </summary>
        public AssetTypeView Get(AlraNixDataContext dc, int id, IAlraNixIdentity identity)
        {
            var baseURL = ApiUrlHelper.GetBaseUrl();
            AssetTypeView view = new AssetTypeView();

            var assetType = dc.AssetTypes.FirstOrDefault(x => x.Id == id);

            if (assetType == null)
                throw new Exception(string.Format("Нет типа актива с ID = {0}", id));

            string image16folder = ApiUrlHelper.GetAssetTypesImageFolderUrl(baseURL);

            view.InventoryNumberInName = assetType.InventoryNumberInName;
            view.Id = id;
            view.Image16Url = image16folder + assetType.Image16;
            view.IsArchive = assetType.IsArchive;
            view.Name = assetType.Name;
            view.ExternalId = assetType.ExternalId;
            view.AssetTypeFields = new List<AssetTypeFieldView>();

            // Сортируем в ручную согласно SortOrder т.к. sqlite и localdb возвращают связанные записи в случайном порядке
            var assetTypeFieldOrdered = assetType.AssetTypeFields.OrderBy(x => x.SortOrder).ToList();
            view.AssetTypeFields.AddRange(assetTypeFieldOrdered.Select(f => new AssetTypeFieldView
            {
                Id = f.Id,
                FieldTypeId = f.FieldTypeId,
                Name = f.Name,
                IsRequired = f.IsRequired,
                Hint = f.Hint,
                Unit = f.Units,
                FieldSelectValues = f.GetComboboxValuesToStringList()
            }));

            return view;
        }
    }
}
