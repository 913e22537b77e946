/*
 * Shows the change history of one company document as a table, either in a popup or as an Excel
 * download, and streams stored document files. List reads the document id into the DocumentId
 * field, and the CustomInit, CustomFilter and ConvertQueryToResult overrides all read that field,
 * so it must be set before base.List runs. Excel swaps in the Excel templates and sets the "excel"
 * flag, then calls List, which leaves those templates alone. Each history row is mapped to a
 * details view model with times in the user's time zone, creator and editor names, and localized
 * labels.
 */
using AlraNix.Common.Helpers;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using LZMA;
using Microsoft.Extensions.Primitives;
using System;
using System.Text.Encodings.Web;

namespace AlraNix.Mvc.Controllers;

[Security]
public class CompanyDocumentHistoryController : TableController<AlraNixDataContext, CompanyDocumentHistory>
{
    /// <summary>
    /// Stays 0 when the id does not parse, and then the filter keeps only history rows whose
    /// CompanyDocumentId is 0.
    /// </summary>
    protected int DocumentId;

    public CompanyDocumentHistoryController()
    {
        ConfiguratorPath = "~/xml/companydocumenthistory.xml";
    }

    public void List(string documentId)
    {
        int.TryParse(documentId, out DocumentId);

        RegisterStylesheet(new[] { "history.css" });
        // Excel sets the "excel" key before it calls List, so the popup templates are applied only
        // to the normal view and do not overwrite the Excel ones.
        if (!ViewData.Contains("excel"))
        {
            LayoutPath = "~/views/layouts/popup.haml";
            TemplatePath = "~/views/companydocument/history.haml";
        }

        

        // DocumentId is parsed before this call because the overrides below read it.
        base.List();
    }

    public void Excel(string id)
    {
        TemplatePath = "~/views/_table/excel.haml";
        LayoutPath = "~/views/layouts/excelpage.haml";

        Response.ContentType = "application/vnd.ms-excel";
        Response.Headers.Add("Content-Disposition", "attachment;filename=export.xls");

        // List checks this flag to keep the Excel layout and template.
        ViewData["excel"] = true;

        List(id);
    }

    protected override void CustomInit(AlraNixDataContext dc)
    {
        // SingleOrDefault gives null when no document has this id, and "document" in ViewData is
        // then null.
        CompanyDocument dd = dc.CompanyDocuments.SingleOrDefault(t => t.Id == DocumentId);
        ViewData["document"] = dd;
        ViewData["timezoneid"] = Identity.TimeZoneId;
        ViewData["trackchanges"] = true;
    }

    protected override IQueryable<CompanyDocumentHistory> CustomFilter(AlraNixDataContext dc, IQueryable<CompanyDocumentHistory> query)
    {
        return query.Where(q => q.CompanyDocumentId == DocumentId);
    }

    protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<CompanyDocumentHistory> query)
    {
        // ToList pulls the rows into memory first, so the projection's time-zone conversion and
        // resource lookups run in .NET. Each row runs two separate user queries, and Single throws
        // when the creator or editor id matches no user. NameFromUser falls back to Name when it
        // is empty. TypeName is looked up under "Company." plus the type name. The final
        // ToList().AsQueryable() returns an in-memory queryable.
        return query.ToList().Select(q => new CompanyDocumentHistoryDetails
        {
            Created = q.Created.ConvertToTimeZone(Identity.TimeZoneId),
            Changed = q.Changed.ConvertToTimeZone(Identity.TimeZoneId),
            Id = q.Id,
            Name = q.Name,

            NameFromUser = string.IsNullOrEmpty(q.NameFromUser) ? q.Name : q.NameFromUser,
            CompanyDocumentId = DocumentId,
            CompanyId = q.CompanyId,
            Creator = dc.Users.Single(u => u.Id == q.CreatorId).Name,
            Editor = dc.Users.Single(u => u.Id == q.EditorId).Name,
            DateBegin = q.DateBegin,
            DateEnd = q.DateEnd,
            IsActive = q.IsActive,
            DocumentTypeId = q.CompanyDocumentTypeId,
            Download = ResourceHelper.GeneralResource("Company.Download"),
            TypeName = ResourceHelper.GeneralResource(string.Format("Company.{0}", q.CompanyDocumentType.Name)),
            FileId = q.FileId
        }).ToList().AsQueryable();
    }

    public void ViewFile(string id)
    {
        using (var dc = new AlraNixDataContext())
        {
            // A non-numeric id leaves fid at 0, and Single then throws unless a file has that id.
            int.TryParse(id, out int fid);

            var fileName = (string.IsNullOrEmpty(Request.QueryForm("filename")) ? "" : Request.QueryForm("filename"));
            CompanyDocumentFile file = dc.CompanyDocumentFiles.Single(f => f.Id == fid);

            Response.ContentType = "application/octet-stream";
            // The encoded name goes into both the plain filename and the UTF-8 filename*
            // parameters. When no filename is posted, both are empty.
            var encodedFileName = UrlEncoder.Default.Encode(fileName);
            Response.Headers.Add("Content-Disposition", $"attachment; filename=\"{encodedFileName}\"; filename*=UTF-8''{encodedFileName}");

            byte[] completeData;
            // The stored bytes are first passed through the LZMA extractor. If that throws, they
            // are sent as they are, so files that were stored without compression still download.
            try
            {
                completeData = Extractor.ExtractBytes(file.File.ToArray());
            }
            catch
            {
                completeData = file.File.ToArray();
            }

            Response.Body.WriteAsync(completeData).GetAwaiter().GetResult();
        }
    }
}
