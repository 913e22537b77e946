/*
 * Serves the export-template screens: listing templates of one type, editing, saving and deleting
 * them, downloading the stored file, and filling a Word or Excel template with an entity's data.
 * The field _typeId carries the selected template type through one request. The list and create
 * actions set it, the CustomFilter, EntityLoaded, ReturnAfterSave and SetEntityType overrides read
 * it, and SetEntityType picks the IExportTemplate strategy that does the type-specific work.
 * Export fills a copy of the template bytes in memory and sends the result through GetFile, which
 * also serves plain downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using DocumentFormat.OpenXml.Packaging;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// The base TableController drives listing, loading, saving and deleting. The protected
    /// overrides below are its hooks, and each one reads the type held in _typeId.
    /// </summary>
    public class ExportTemplateController : TableController<AlraNixDataContext, ExportTemplate>
    {
        /// <summary>
        /// Zero means no type has been chosen yet. SetEntityType then takes the type from the
        /// entity, and once that happens every later call in the same request keeps that type.
        /// </summary>
        private int _typeId;

        /// <summary>
        /// Takes the type from a route or query argument. The parameterless override below does the
        /// same work from posted form data.
        /// </summary>
        [AllowedRole("editfilters")]
        public void List(string templateTypeId)
        {
            RegisterStylesheet(new[] {"exporttemplate/list.css"});
            // A missing, non-numeric or zero argument leaves 0 here, which then becomes type 1.
            int.TryParse(templateTypeId, out _typeId);
            if (_typeId==0)
                _typeId = 1;
            using (var dc = new AlraNixDataContext())
            {
                var exportTemplateTypes = dc.ExportTemplateTypes.ToList();
                if (!exportTemplateTypes.Any())
                {
                    ViewData["ErrorName"] = ResourceHelper.GeneralResource("ExportTemplate.NoOneExportTemplateTypes");
                    ViewData["ErrorDescription"] = ResourceHelper.GeneralResource("Common.ContactAdmin");
                    // With no template types at all, the error view replaces the list, but
                    // base.List still runs afterwards.
                    TemplatePath = "~/views/error.haml";
                }
                else
                {
                    ViewData["templateTypes"] = exportTemplateTypes;
                    // This is null when _typeId matches none of the loaded types, for example when
                    // it was forced to 1 and no type 1 exists.
                    ViewData["activeTemplateType"] = exportTemplateTypes.FirstOrDefault(model=>model.Id==_typeId);
                    // Ids of default templates joined with a trailing pipe each, so ids 3 and 7
                    // give "3|7|", and none give an empty string.
                    ViewData["IdsDefault"] = dc.ExportTemplates.Where(temp => temp.IsDefault == true).Select(t => t.Id).AsEnumerable().Aggregate("", (current, etId) => current + (etId + "|"));
                }
                
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();

            }
            base.List();


        }

        [AllowedRole("editfilters")]
        public override void List()
        {
            // Without form content the value stays default, TryParse fails, and the type falls
            // back to 1 as in the overload above.
            var type = Request.HasFormContentType ? Request.Form["templateTypeId"] : default;
            RegisterStylesheet(new[] { "exporttemplate/list.css" });
            int.TryParse(type, out _typeId);
            if (_typeId == 0)
                _typeId = 1;
            using (var dc = new AlraNixDataContext())
            {
                var exportTemplateTypes = dc.ExportTemplateTypes.ToList();
                if (!exportTemplateTypes.Any())
                {
                    ViewData["ErrorName"] = ResourceHelper.GeneralResource("ExportTemplate.NoOneExportTemplateTypes");
                    ViewData["ErrorDescription"] = ResourceHelper.GeneralResource("Common.ContactAdmin");
                    TemplatePath = "~/views/error.haml";
                }
                else
                {
                    ViewData["templateTypes"] = exportTemplateTypes;
                    ViewData["activeTemplateType"] = exportTemplateTypes.FirstOrDefault(model => model.Id == _typeId);
                    ViewData["IdsDefault"] = dc.ExportTemplates.Where(temp => temp.IsDefault == true).Select(t=>t.Id).AsEnumerable().Aggregate("", (current, etId) => current + (etId + "|"));
                }
                
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();

            }
            // Runs last so that CustomFilter sees the _typeId set above.
            base.List();
        }

        [AllowedRole("editfilters")]
        public void Create(string templateTypeId)
        {
            // Sets the type before the base Create runs, so EntityLoaded can stamp it onto the new
            // entity. An unparseable argument leaves 0, and the type is then taken from the
            // entity.
            int.TryParse(templateTypeId, out _typeId);
            Create();
        }

        [AllowedRole("editfilters")]
        public override void Save()
        {
            base.Save();
        }

        /// <summary>
        /// An id of 0 selects the default template of the "typeId" request value. Any other id
        /// selects that template directly. Convert.ToInt32 throws on a non-numeric id before the
        /// try block is reached.
        /// </summary>
        public void Export(string id)
        {
            using (var dc = new AlraNixDataContext())
            {
                var exportTemplate = Convert.ToInt32(id) != 0
                    ? dc.ExportTemplates.SingleOrDefault(model => model.Id == Convert.ToInt32(id))
                    : dc.ExportTemplates.SingleOrDefault(
                        model =>
                            model.ExportTemplateTypeId ==
                            Convert.ToInt32(RequestHelper.QueryForm(Request, "typeId")) && model.IsDefault == true);
                if (exportTemplate == null)
                    return;
                // Set before SetEntityType so the strategy matches this template's own type.
                _typeId = Convert.ToInt32(exportTemplate.ExportTemplateTypeId);
                var exportType = SetEntityType(exportTemplate);
                var timeZone = AlraNix.Common.Settings.DBSettings["TimeZone"];
                // The user's own time zone wins, and the database setting is the fallback.
                string tzId = Identity.TimeZoneId ?? timeZone;
                var entityId = Convert.ToInt32(FormatHelper.DecodeRsa(RequestHelper.QueryForm(Request, "entityid")));

                try
                {
                    using (var memoryStream = new MemoryStream())
                    {

                        if (exportTemplate != null)
                        {
                            // The stored bytes are copied into a writable stream so OpenXml can
                            // edit them without touching the entity's original array until the
                            // end.
                            memoryStream.Write(exportTemplate.BlobData.ToArray(), 0, exportTemplate.BlobData.Length);

                            if (exportTemplate.FileName.Contains(".docx"))
                            {
                                // Opened for editing. Disposing the document at the end of the
                                // using writes the changes back into memoryStream, which is why
                                // ToArray is read only after these blocks close.
                                using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(memoryStream, true))
                                {
                                    exportType.GetExportWordFile(wordDoc.MainDocumentPart.Document.Body, dc, entityId,
                                    exportTemplate,tzId,Identity.Id);
                                }
                            }
                            // The format is chosen by a substring of the file name, so "a.docx"
                            // goes to the Word branch, and any other name is returned unchanged.
                            if (exportTemplate.FileName.Contains(".xlsx"))
                            {
                                using (SpreadsheetDocument spreadsheetDoc = SpreadsheetDocument.Open(memoryStream, true))
                                {
                                    // Only the shared string table is passed to the strategy. A
                                    // workbook without one is returned as it was stored.
                                    if (spreadsheetDoc.WorkbookPart.GetPartsOfType<SharedStringTablePart>().Any())
                                    {
                                        exportType.GetExportExcelFile(spreadsheetDoc.WorkbookPart.SharedStringTablePart.SharedStringTable, 
                                            dc, entityId, exportTemplate, tzId, Identity.Id);
                                    }
                                   
                                }
                            }
                            // Replaces the bytes on the loaded entity so GetFile sends the filled
                            // version. This method never calls SubmitChanges.
                            exportTemplate.BlobData = memoryStream.ToArray();

                        }
                    }
                    GetFile(exportTemplate);
                }
                catch (Exception)
                {
                    // Any failure while filling or sending ends the action without writing
                    // anything further.
                    return;
                }
            }
        }

        protected override IQueryable<ExportTemplate> CustomFilter(AlraNixDataContext dc, IQueryable<ExportTemplate> query)
        {
            // Limits every list query to the current type. When _typeId is still 0, only templates
            // with type id 0 match.
            return query.Where(model => model.ExportTemplateTypeId == _typeId);
        }

        protected override void EntityLoaded(AlraNixDataContext dc, ExportTemplate entity)
        {
            RegisterScript(new[] { "jquery.multipleselect.js","jquery.autocomplete.js" });
            RegisterStylesheet(new[] { "servicelevelrule/servicelevelrule.css", "autocomplete/autocomplete.css" });
            // For a new template reached through Create(string), the entity takes the type that
            // was passed there.
            if (_typeId != 0)
            {
                entity.ExportTemplateTypeId = _typeId;
                entity.ExportTemplateType =
                    dc.ExportTemplateTypes.SingleOrDefault(model => model.Id == _typeId);
            }
            var exportType = SetEntityType(entity);
            var createNew = entity.Id == 0;
            exportType.SetCreateParams(dc, entity, ViewData, createNew);
            // Default templates always open read-only. Other templates are editable only when the
            // current user's role holds the "editfilters" permission, and a missing user also gets
            // a read-only form.
            if (entity.IsDefault == true)
                ViewData["ReadOnlyForm"] = true;
            else
            {
                var user = dc.Users.SingleOrDefault(m => m.Id == Identity.Id);
                ViewData["ReadOnlyForm"] = user==null || !dc.RolePermissions.Any(rp => rp.Permission.Alias == "editfilters" && rp.RoleId == user.RoleId);
            }

            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            base.EntityLoaded(dc, entity);
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, ExportTemplate entity)
        {
            var exportType = SetEntityType(entity);
            entity.Description = XSSHelper.ClearXXS(entity.Description);
            // Convert.ToBoolean turns a missing value into false and throws on text other than
            // "true" or "false".
            var deleteFile = Convert.ToBoolean(RequestHelper.QueryForm(Request, "DeleteFile"));
            // Only the first uploaded file of the request is handed to the strategy.
            exportType.SetSaveParams(dc, entity, Request,
                Request.Form.Files.FirstOrDefault(), Principal.Identity.Name, deleteFile);
            base.BeforeSubmit(dc, entity);
        }

        protected override void ReturnAfterSave(string page)
        {
            // The type id is formatted with the invariant culture so the redirect goes back to the
            // list of the same type.
            RedirectToAction("list", new[] { _typeId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        protected override void EntityDeleted(AlraNixDataContext dc, List<ExportTemplate> deleted)
        {
            // The first deleted template marked as default is added back to the context before
            // related data is cleaned up.
            var deletedDefault = deleted.FirstOrDefault(m => m.IsDefault == true);
            if (deletedDefault != null)
                dc.ExportTemplates.Add(deletedDefault);
            foreach (var exportTemplate in deleted)
            {
                // Because _typeId sticks after the first call, every template in this batch uses
                // the strategy of the first one's type.
                var exportType = SetEntityType(exportTemplate);
                exportType.DeleteRelatedEntities(dc,exportTemplate);
            }
            base.EntityDeleted(dc, deleted);
        }

        /// <summary>
        /// Tasks and Assets have their own strategy classes. For any other type the entity itself
        /// serves as the IExportTemplate.
        /// </summary>
        private IExportTemplate SetEntityType(ExportTemplate entity)
        {

            if (_typeId == 0)
                _typeId = entity.ExportTemplateTypeId;
            IExportTemplate exportType;
            switch (_typeId)
            {
                case (int)Domain.ExportTemplateTypeEnum.Tasks:
                    exportType = new ExportTemplateTask();
                    break;
                case (int)Domain.ExportTemplateTypeEnum.Assets:
                    exportType = new ExportTemplateAsset();
                    break;
                default:
                    exportType = entity;
                    break;

            }
            return exportType;
        }

        public void ViewFile(string id)
        {
            using (var dc = new AlraNixDataContext())
            {
                int fileId;
                // A non-numeric id becomes 0, and when nothing matches, no response is written.
                int.TryParse(id, out fileId);

                var file = dc.ExportTemplates.SingleOrDefault(x => x.Id == fileId);

                if (file != null)
                {
                    GetFile(file);
                }
            }
        }

        public void ViewDefaultFile(string typeId)
        {
            using (var dc = new AlraNixDataContext())
            {
                int id;
                int.TryParse(typeId, out id);

                // SingleOrDefault throws when a type has more than one default template.
                var file = dc.ExportTemplates.SingleOrDefault(model=>model.ExportTemplateTypeId==id&&model.IsDefault==true);

                if (file != null)
                {
                    GetFile(file);
                }
            }
        }

        /// <summary>
        /// Writes the template as a download: the content type comes from the entity, and the name
        /// is URL-encoded into both the plain filename and the UTF-8 filename* forms.
        /// </summary>
        public  void GetFile(ExportTemplate file)
        {
            Response.Clear();
            Response.ContentType = file.ContentType;
            var encodedFileName = UrlEncoder.Default.Encode(file.FileName);
            Response.Headers.Add("Content-Disposition",
                $"attachment; filename=\"{encodedFileName}\"; filename*=UTF-8''{encodedFileName}");
            var outputStream = Response.Body;

            using (var ms = new MemoryStream(file.BlobData))
            {
                ms.Position = 0;

                var buffer = new byte[4096];
                while (true)
                {
                    // Copies in 4096-byte chunks until Read returns 0. Each async write is waited
                    // on before the next read, so the action finishes only after the whole file is
                    // written.
                    var bytesRead = ms.Read(buffer, 0, 4096);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    outputStream.WriteAsync(buffer, 0, bytesRead).GetAwaiter().GetResult();
                }
            }
        }
    }
}
