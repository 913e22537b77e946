/*
 * Receives WhatsApp webhook calls and passes any delivered messages to the WhatsApp service, keyed
 * by the GUID in the route.
 */
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlraNix.Bot.Telegram.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [AllowAnonymous]
    public class WhatsappMessageController : ControllerBase
    {
        private IWhatsappService _service;

        public WhatsappMessageController(IWhatsappService service)
        {
            _service = service;
        }

        [HttpPost("{secretKey}")]
        public async Task<IActionResult> Webhook([FromRoute] Guid secretKey, CancellationToken cancellationToken, [FromBody] WhatsappHookedMessage hookedmessage)
        {
            // A missing body or an empty message list skips the service call. The caller still
            // gets 200 OK, so nothing is retried.
            var messages = hookedmessage?.Messages;

            if (messages != null && messages.Count > 0)
            {
                await _service.WebhookHandle(secretKey, messages, cancellationToken);
            }

            return Ok();
        }
    }
}
