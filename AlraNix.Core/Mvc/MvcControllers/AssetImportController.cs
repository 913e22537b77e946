/*
 * Runs an asset import from an Excel upload and reports its progress. The service holds one shared
 * details object through GetDetails, SetDetails and RemoveDetails, and every action reads that
 * object. ImportFromExcel stores new details, then parses the file in a background task that is
 * not awaited. Index, ResultStatuses and the JSON endpoints show whatever details are currently
 * stored. Index with a "reset" key, or ClearAssetImportDetails, stamps EndAt on the details and
 * removes them, so a fresh model is built next time.
 */
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using AlraNix.Common.Helpers;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Security;

namespace AlraNix.Mvc.MvcControllers
{
    public class AssetImportController : Controller
    {
        private AlraNixDataContext _dc;
        private AssetImportService _service;

        public AssetImportController(AlraNixDataContext dc, AssetImportService service)
        {
            _dc = dc;
            _service = service;
        }

        public async Task<ActionResult> Index()
        {
            var model = _service.GetDetails();
            // A reset applies only when details exist; EndAt is set on the object before it is
            // removed from the service.
            if (model != null && RequestHelper.AllKeys(Request).Contains("reset"))
            {
                model.EndAt = DateTime.Now;
                _service.RemoveDetails();
                model = null;
            }
            if (model == null)
            {
                model = new AssetImportDetails();
                // A new model carries only the asset types as Id/Name pairs, loaded from the
                // context.
                model.AssetTypes = (await _dc.AssetTypes.ToListAsync()).Select(x => new IdName { Id = x.Id, Name = x.Name }).ToList();
            }
            return View("View", model);
        }

        public async Task<ActionResult> GetTemplate(int id)
        {
            // The id and the data context go to the service, and the stream it returns is sent as
            // an xlsx download.
            var ms = await _service.GetTemplate(_dc, id);
            return new FileStreamResult(ms, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") { FileDownloadName = "asset_template.xlsx" };
        }

        public JsonResult GetAssetImportDetails()
        {
            return Json(_service.GetDetails());
        }

        public JsonResult ClearAssetImportDetails()
        {
            var details = _service.GetDetails();
            if (details != null)
            {
                details.EndAt = DateTime.Now;
                _service.RemoveDetails();
            }
            return Json(new { success = true });
        }

        public JsonResult GetAssetImportDetailsByStatus(string status)
        {
            var details = _service.GetDetails();
            if (details != null)
            {
                return Json(new
                {
                    Rows = ((List<Dictionary<string, object>>)details.Rows).Where(s => status == "total" || (s["Status"]?.ToString().ToLower() == status)).Take(201).ToList(),
                    details.EndAt,
                    details.Columns
                });
            }
            // With no details, an empty row list and the current time are returned, and Columns is
            // left out.
            return Json(new { Rows = new object[] { }, EndAt = DateTime.Now });
        }

        public async Task<ActionResult> ResultStatuses()
        {
            var model = _service.GetDetails();
            if (model == null)
            {
                model = new AssetImportDetails();
                model.AssetTypes = (await _dc.AssetTypes.ToListAsync()).Select(x => new IdName { Id = x.Id, Name = x.Name }).ToList();
            }
            return PartialView("ResultStatusesPartial", model);
        }

        public async Task<ActionResult> ImportFromExcel()
        {
            var principal = User as IAlraNixPrincipal;
            // A flag is true when its field has any non-empty value, so "isupdate=0" still counts
            // as true.
            var isUpdate = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isupdate"));
            var isArchiveWhenNotExists = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isarchivewhennotexists"));
            var isDeleteWhenNotExists = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isdeletewhennotexists"));
            var isNotImport = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isnotimport"));
            // typeid must be present as an integer, since int.Parse throws otherwise.
            var typeId = int.Parse(RequestHelper.QueryForm(Request, "typeid"));
            // The background parse receives the connection string, not _dc.
            var connString = _dc.Database.GetConnectionString();

            var details = _service.GetDetails();
            // A new import starts only when no details are stored; otherwise the request just
            // shows the current state through Index.
            if (details == null)
            {
                details = new AssetImportDetails { IsArchiveWhenNotExists = isArchiveWhenNotExists, IsUpdate = isUpdate, IsNotImport = isNotImport, AssetTypeId = typeId, IsDeleteWhenNotExists = isDeleteWhenNotExists };
                if (Request.Form.Files == null ||
                    Request.Form.Files.Count < 1 ||
                    !Request.Form.Files[0].FileName.EndsWith(".xlsx"))
                {
                    ViewData.ModelState.AddModelError("Global", ResourceHelper.GeneralResource("Asset.NeedXlsx"));
                    details.AssetTypes = (await _dc.AssetTypes.ToListAsync()).Select(x => new IdName { Id = x.Id, Name = x.Name }).ToList();
                    return View("View", details);
                }
                else
                {
                    details.ImportAt = DateTime.Now;
                    // Details are stored before parsing, so the polling endpoints see the import
                    // at once.
                    _service.SetDetails(details);

                    var ms = new MemoryStream();
                    await Request.Form.Files[0].OpenReadStream().CopyToAsync(ms);
                    // The upload is copied into memory and rewound, so the parser reads from the
                    // start.
                    ms.Position = 0;
                    // Task.Run is not awaited, so the response returns while parsing continues.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await _service.ParseExcel(ms, connString, details, principal);
                    });
                }
            }
            return await Index();
        }
    }
}
