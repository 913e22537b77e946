/*
 * Admin table controller for WhatsApp bot accounts, open only to the "editsettings" role. It
 * extends the shared resizable table controller. The create and view pages also get the system
 * path setting for building URLs. Saving is passed to the account table service and reported as
 * JSON.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlraNix.Bot.Whatsapp.Controllers
{
    [PermissionAuthorize(Roles = "editsettings")]
    public class WhatsappAccountController : ResizableTableController<BotAccount, WhatsappAccountViewModel, WhatsappAccountSubmitModel, IBotAccount>
    {
        private AlraNixDataContext _dc;
        private WhatsappAccountTableService _service;
        private ITableStateService _tableStateService;

        public WhatsappAccountController(WhatsappAccountTableService service, ITableStateService tableStateService, AlraNixDataContext dc) : base(tableStateService, service)
        {
            _service = service;
            _tableStateService = tableStateService;
            _dc = dc;
        }

        public override ActionResult Create(IAlraNixIdentity identity)
        {
            // The setting key is matched case-insensitively. The value is normalised to end in
            // exactly one slash, so "a//" becomes "a/". A missing setting gives just "/".
            ViewBag.systemPath = (_dc.Settings.FirstOrDefault(m => m.Key.ToLower() == "systempath")?.Value ?? "").TrimEnd('/') + "/";
            return base.Create(identity);
        }

        public override ActionResult View(int id, IAlraNixIdentity identity)
        {
            // Same normalisation as in Create, so both pages see the same base path.
            ViewBag.systemPath = (_dc.Settings.FirstOrDefault(m => m.Key.ToLower() == "systempath")?.Value ?? "").TrimEnd('/') + "/";
            return base.View(id, identity);
        }

        [HttpPost]
        public override async Task<ActionResult> Save(WhatsappAccountSubmitModel submitModel, string returnAfterSave, IAlraNixIdentity identity)
        {
            // Exceptions from the update become a JSON reply with success false and the exception
            // message, instead of an error status.
            try
            {
                await _service.Update(submitModel, identity);
                return Json(new { success = true });
            } catch(Exception e)
            {
                return Json(new { success = false, errorMessage = e.Message });
            }
        }
    }
}
