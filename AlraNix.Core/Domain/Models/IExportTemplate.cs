/*
 * Contract for an export template handler working through AlraNixDataContext. It sets parameters
 * when a template is created, or saved from an HTTP request with an uploaded file. It also deletes
 * related entities and fills an OpenXml Word body or Excel shared string table for one entity.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using AlraNix.Common;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Domain.Models
{
    public interface IExportTemplate
    {
        void SetCreateParams(AlraNixDataContext dc, ExportTemplate entity, ViewData viewData, bool isCreate);
        void SetSaveParams(AlraNixDataContext dc, ExportTemplate entity, HttpRequest request, IFormFile httpPostedFile, string userName, bool isNewFile);
        void DeleteRelatedEntities(AlraNixDataContext dc, ExportTemplate exportTemplate);
        void GetExportWordFile(Body body, AlraNixDataContext dc, int entityId, ExportTemplate entity, string userTimeZoneId, int id);
        void GetExportExcelFile(SharedStringTable sharedStringTable, AlraNixDataContext dc, int enid, ExportTemplate template, string userTimeZoneId, int id);
    }
}
