/*
 * Backs the status editor for the editsettings role: listing, editing, saving and reordering
 * statuses. BeforeSubmit stores localized text and uploaded icons before the base controller
 * commits. AfterSubmit then clears and reloads the cached statuses, so later readers see the
 * change.
 */
using System;
using System.IO;
using System.Linq;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;

namespace AlraNix.Mvc.Controllers;

[AllowedRole(new[] { "editsettings" })]
public class StatusController : EntityListController<Status, AlraNixDataContext>
{
    public override void List()
    {
        RegisterScript("jquery-ui.min.js", "status/list.js");

        using (var dc = new AlraNixDataContext())
        {
            ViewData["extensions"] = dc.Extensions
                                                    .Where(e => e.System == false)
                                                    .ToArray();
        }

        base.List();
    }

    // Prepares the edit form with its script and the non-system extensions.
    protected override void EntityLoaded(AlraNixDataContext dc, Status entity)
    {
        RegisterScript("status/status.js");

        ViewData["extensions"] = dc.Extensions
                                                    .Where(e => e.System == false)
                                                    .ToArray();
    }

    protected override void BeforeSubmit(AlraNixDataContext dc, Status status)
    {
        // Writes the edited name and description into their XML for the current language.
        status.DescriptionXml = LINQHelper.SetCurrentLanguageText(status.Description, status.DescriptionXml);
        status.NameXml = LINQHelper.SetCurrentLanguageText(status.Name, status.NameXml);
        // Deadline accounting is only ever switched on here, never off.
        if (status.IsFixed || status.IsFinal)
            // Для некоторых статусов отключаем учет срока обработки, поскольку эти статусы не должны быть активными
            status.IsDeadlineAccountingPaused = true;

        // A new status needs at least one uploaded file. The check counts files of any field, not
        // just file24 or file16.
        if (Request.Form.Files.Count == 0 && status.Id == 0)
            throw new ArgumentException(ResourceHelper.GeneralResource("Settings.ImageFileNotSpecified"));

        var validExtentions = new[] { "jpg", "gif", "png", "bmp", "ico" };

        if (Request.Form.Files["file24"] != null && Request.Form.Files["file24"].Length > 0)
        {
            IFormFile file = Request.Form.Files["file24"];

            var extention = Path.GetExtension(file.FileName);
            // The GUID name avoids collisions while keeping the uploaded extension. The extension
            // is validated before anything is written.
            var name = string.Format("{0}{1}", Guid.NewGuid(), extention);

            if (!name.CheckExtentionValid(validExtentions))
                throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"), string.Join(", ", validExtentions)));

            var path = MapPath("~/img/statuses/" + name);

            status.Image24 = name;
            // Scales the upload to 24×24 and saves it under img/statuses. The status keeps only
            // the generated file name.
            file.OpenReadStream().ScaleImage(24, 24).Save(path);
        }

        if (Request.Form.Files["file16"] != null && Request.Form.Files["file16"].Length > 0)
        {
            IFormFile file = Request.Form.Files["file16"];
            var extention = Path.GetExtension(file.FileName);
            var name = string.Format("{0}{1}", Guid.NewGuid(), extention);

            if (!name.CheckExtentionValid(validExtentions))
                throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"), string.Join(", ", validExtentions)));

            var path = MapPath("~/img/statuses/" + name);

            status.Image16 = name;
            file.OpenReadStream().ScaleImage(16, 16).Save(path);
            // The colour is recomputed only when a 16-pixel icon is uploaded.
            status.InitColor();
        }

        status.Changed = DateTime.Now;
        status.EditorId = Identity.Id;
    }

    protected override void AfterSubmit(AlraNixDataContext dc, Status entity)
    {
        base.AfterSubmit(dc, entity);

        // Clears the cached statuses, then reloads them so the cache is refilled straight away.
        dc.ClearCacheStatuses();
        dc.GetStatuses();
    }

    // Assigns SortOrder 1, 2, 3 and so on in posted order, skipping ids that have no status
    // without using up a number. Any error comes back as an AJAXResult.
    public void SaveOrder()
    {
        var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
        var i = 1;

        try
        {
            using (var dc = new AlraNixDataContext())
            {
                foreach (var id in ids)
                {
                    var status = dc.Status.SingleOrDefault(s => s.Id == id);
                    if (status != null)
                    {
                        status.SortOrder = i;
                        i++;
                    }
                }

                dc.SubmitChanges();
            }
        }
        catch (Exception e)
        {
            RenderJson(new AJAXResult(e));
            return;
        }

        RenderJson(new AJAXResult());
    }
}
