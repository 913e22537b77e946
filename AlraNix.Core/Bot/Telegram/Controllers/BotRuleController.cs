/*
 * Serves the bot rule settings table to users with the "editsettings" role, building on the
 * resizable table base controller. List adds a WhatsApp flag for the view and then defers to the
 * base listing. Save passes the submitted rule to the table service and always answers with JSON,
 * never a redirect.
 */
using AlraNix.Domain.Binders;
using AlraNix.Domain.Enums;
using System;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;

#pragma warning disable CS1998

namespace AlraNix.Bot.Telegram.Controllers
{
    [PermissionAuthorizeAttribute(Roles = "editsettings")]
    public class BotRuleController : ResizableTableController<BotRule, BotRuleViewModel, BotRuleSubmitModel, IBotRule>
    {
        private AlraNixDataContext _dc;
        private BotRuleTableService _service;
        private ITableStateService _tableStateService;

        public BotRuleController(BotRuleTableService service, ITableStateService tableStateService, AlraNixDataContext dc)
            : base(tableStateService, service)
        {
            _service = service;
            _tableStateService = tableStateService;
            _dc = dc;
        }

        public override ActionResult List([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            // The key is lowercased before it is compared with WIDGETKEY.WHATSAPPAPI. When no
            // matching system field exists, the null-conditional leaves the flag null instead of
            // false.
            ViewBag.showWhatsapp = _dc.SystemFields.FirstOrDefault(m => m.Key.ToLower() == WIDGETKEY.WHATSAPPAPI)?.Value.ToBool();
            return base.List(tableState, nolayout);
        }

        [HttpPost]
        public override async Task<ActionResult> Save(BotRuleSubmitModel submitModel, string returnAfterSave, IAlraNixIdentity identity)
        {
            try
            {
                await _service.Update(submitModel, identity);
                // This success response is reached only if Update finishes without throwing.
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure object carrying its message, so the client must
                // check the success field.
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
