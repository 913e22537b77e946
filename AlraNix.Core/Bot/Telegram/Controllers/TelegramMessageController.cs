/*
 * Exposes anonymous Web API endpoints for Telegram, addressed by a Guid secret key in the route.
 * Webhook passes the key and the posted update, along with the request's cancellation token, to
 * ITelegramService. GetWebhookInfo asks the same service for webhook status by key and returns it
 * as JSON text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Domain.Services;
using AlraNix.Domain.Helpers;
using Microsoft.AspNetCore.Mvc;
using Telegram.Bot.Types;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace AlraNix.Bot.Telegram.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [AllowAnonymous]
    public class TelegramMessageController : ControllerBase
    {
        private ITelegramService _service;
        public TelegramMessageController(ITelegramService service)
        {
            _service = service;
        }

        /// <summary>
        /// Метод обработки запроса от Телеграма. Добавляется как вебхук по адрессу: https://<домен>/api/TelegramMessage/<secretKey>
        /// </summary>
        [HttpPost]
        [Route("{secretKey}")]
        public async Task<IActionResult> Webhook([FromRoute] Guid secretKey, [FromBody]Update update, CancellationToken cancellationToken)
        {
            // Ok is returned only after WebhookHandle completes. An exception thrown there is not
            // caught in this method.
            await _service.WebhookHandle(secretKey, update, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Метод статуса вебхука Telegram
        /// </summary>
        [Route("webhookinfo/{secretKey}")]
        [HttpGet]
        public async Task<IActionResult> GetWebhookInfo([FromRoute] Guid secretKey)
        {
            try
            {
                var webhookInfo = await _service.GetWebhookInfoAsync(secretKey);
                // Newtonsoft.Json turns the info object into a string first, and Ok returns that
                // string.
                return Ok(JsonConvert.SerializeObject(webhookInfo));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller gets a bare 500 with no
                // details.
                WriteToLogHelper.Log("Telegram Webhook ошибка.", "", ex.Message, "");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }
    }
}
