using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Telegram.Bot;
using Telegram.Bot.Types;

namespace AlraNix.Bot.Telegram.Controllers
{
    /// <summary>
    /// Reads a Telegram Update body with the Bot API's own System.Text.Json options (snake_case names), whatever
    /// formatter the rest of MVC uses: put it first in MvcOptions.InputFormatters.
    /// </summary>
    public class TelegramUpdateInputFormatter : TextInputFormatter
    {
        public TelegramUpdateInputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
            SupportedEncodings.Add(Encoding.UTF8);
        }

        protected override bool CanReadType(Type type) => type == typeof(Update);

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding) =>
            await InputFormatterResult.SuccessAsync(await JsonSerializer.DeserializeAsync<Update>(context.HttpContext.Request.Body, JsonBotAPI.Options));
    }
}
