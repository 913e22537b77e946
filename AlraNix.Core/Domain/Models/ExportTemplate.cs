using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AlraNix.Domain.Models;

[Table("ExportTemplate")]
public class ExportTemplate : EntityBase, IEntity, IExportTemplate
{
    [Key]
    public int Id { get; set; }
    public int ExportTemplateTypeId { get; set; }
    public string Description { get; set; }
    public string FileName { get; set; }
    public string ContentType { get; set; }
    public byte[] BlobData { get; set; }
    public bool? IsDefault { get; set; }
    [ForeignKey("ExportTemplateTypeId")]
    public virtual ExportTemplateType ExportTemplateType { get; set; }
    [InverseProperty("ExportTemplate")]
    public virtual ICollection<ExportTemplateTask> ExportTemplateTasks { get; set; } = new HashSet<ExportTemplateTask>();

    /// <summary>Stores the uploaded file, when one came with the form.</summary>
    public void SetSaveParams(AlraNixDataContext dc, ExportTemplate entity, HttpRequest request, IFormFile file, string userName, bool isNewFile)
    {
        if (file == null || file.Length == 0) return;
        using var ms = new System.IO.MemoryStream();
        file.CopyTo(ms);
        entity.BlobData = ms.ToArray();
        entity.FileName = System.IO.Path.GetFileName(file.FileName);
        entity.ContentType = file.ContentType;
    }

    /// <summary>Templates offered for a task: linked to its type or service, else unlinked non-default ones.</summary>
    public static Dictionary<int, string> GetListTemplates(AlraNixDataContext dc, int typeId, int taskId) =>
        ExportTemplateTask.GetListTemplates(dc, dc.Tasks.FirstOrDefault(t => t.Id == taskId), typeId);

    /// <summary>Templates for an .ivp screen ("task", "asset", "user", "company") as view data "exporttemplates".</summary>
    public static void GetListTemplates(AlraNix.Common.ViewData viewData, string typeName, int entityId = 0)
    {
        using var dc = new AlraNixDataContext();
        viewData["exporttemplates"] = List(dc, typeName, entityId);
    }

    public static void InitListTemplates(AlraNixDataContext dc, IDictionary<string, object> viewData, string typeName, int entityId) =>
        viewData["exporttemplates"] = List(dc, typeName, entityId);

    private static Dictionary<int, string> List(AlraNixDataContext dc, string typeName, int entityId)
    {
        var typeId = (typeName ?? "").ToLower() switch
        {
            "task" => (int)ExportTemplateTypeEnum.Tasks, "asset" => (int)ExportTemplateTypeEnum.Assets,
            "user" => (int)ExportTemplateTypeEnum.Users, "company" => (int)ExportTemplateTypeEnum.Companies, _ => 0
        };
        return typeId == (int)ExportTemplateTypeEnum.Tasks ? GetListTemplates(dc, typeId, entityId)
            : dc.ExportTemplates.Where(t => t.ExportTemplateTypeId == typeId).ToDictionary(t => t.Id, t => t.Description);
    }

    public void SetCreateParams(AlraNixDataContext dc, ExportTemplate entity, AlraNix.Common.ViewData viewData, bool isCreate)
    {
    }

    public void DeleteRelatedEntities(AlraNixDataContext dc, ExportTemplate exportTemplate)
    {
    }

    public void GetExportWordFile(Body body, AlraNixDataContext dc, int entityId, ExportTemplate entity, string userTimeZoneId, int id) =>
        SetMacroses(dc, entityId, userTimeZoneId)?.ReplaceMacroses(body);

    public void GetExportExcelFile(SharedStringTable sharedStringTable, AlraNixDataContext dc, int entityId, ExportTemplate template, string userTimeZoneId, int id) =>
        SetMacroses(dc, entityId, userTimeZoneId)?.ReplaceInnerXml(sharedStringTable);

    /// <summary>Macros of the user or company the template type names; null for another type or a missing entity.</summary>
    private ExportTemplateMacros SetMacroses(AlraNixDataContext dc, int entityId, string userTimeZoneId)
    {
        var macros = new ExportTemplateMacros();
        if (ExportTemplateTypeId == (int)ExportTemplateTypeEnum.Users)
        {
            var user = dc.Users.SingleOrDefault(u => u.Id == entityId);
            if (user == null) return null;
            macros.SetUserMacroses(dc, entityId, user, dc.UserFields.ToList(), userTimeZoneId);
        }
        else if (ExportTemplateTypeId == (int)ExportTemplateTypeEnum.Companies)
        {
            var company = dc.Companies.SingleOrDefault(c => c.Id == entityId);
            if (company == null) return null;
            macros.SetCompanyMacroses(dc, entityId, company);
        }
        else return null;
        return macros;
    }
}
