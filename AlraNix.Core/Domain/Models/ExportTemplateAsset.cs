using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using AlraNix.Common;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Export template for assets: the file is stored by the template itself, macros come from the asset.
    /// </summary>
    public class ExportTemplateAsset : IExportTemplate
    {
        public void SetCreateParams(AlraNixDataContext dc, ExportTemplate entity, ViewData viewData, bool isCreate)
        {
            viewData["isAssetTemplate"] = true;
        }

        public void SetSaveParams(AlraNixDataContext dc, ExportTemplate entity, HttpRequest request, IFormFile file, string userName, bool isNewFile)
        {
            entity.SetSaveParams(dc, entity, request, file, userName, isNewFile);
        }

        public void DeleteRelatedEntities(AlraNixDataContext dc, ExportTemplate exportTemplate)
        {
        }

        public void GetExportWordFile(Body body, AlraNixDataContext dc, int entityId, ExportTemplate entity, string userTimeZoneId, int id)
        {
            SetMacroses(dc, entityId, userTimeZoneId)?.ReplaceMacroses(body);
        }

        public void GetExportExcelFile(SharedStringTable sharedStringTable, AlraNixDataContext dc, int entityId, ExportTemplate template, string userTimeZoneId, int id)
        {
            SetMacroses(dc, entityId, userTimeZoneId)?.ReplaceInnerXml(sharedStringTable);
        }

        /// <summary>Macros of the asset with its type's fields; null when there is no such asset.</summary>
        private static ExportTemplateMacros SetMacroses(AlraNixDataContext dc, int entityId, string userTimeZoneId)
        {
            var asset = dc.Assets.SingleOrDefault(a => a.Id == entityId);
            if (asset == null)
                return null;
            var macros = new ExportTemplateMacros();
            macros.SetAssetMacroses(dc, asset, dc.AssetTypeFields.Where(f => f.TypeId == asset.TypeId).ToList(), userTimeZoneId);
            return macros;
        }
    }
}
