/*
 * Serves a one-time download of task files to callers who present an encrypted token instead of
 * logging in. The token decodes to a timestamp and a list of task file ids. The service bundles
 * those ids into one file name and its bytes, which go back as an attachment.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;

namespace AlraNix.Bot.Telegram.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [AllowAnonymous]
    public class WhatsappFilesController : ControllerBase
    {
        private IWhatsappService _service;

        public WhatsappFilesController(IWhatsappService service)
        {
            _service = service;
        }

        [HttpGet]
        public IActionResult TaskFile(string token)
        {
            // The decoded token must hold exactly two parts joined by "||": a parseable time, then
            // comma-separated ids. For example, "<time>||3,7" asks for files 3 and 7.
            var parts = token.DecodeRsa()?.Split("||");

            if (parts != null && parts.Length == 2 && DateTime.TryParse(parts[0], out DateTime time))
            {
                // The token is accepted only if its time is less than one minute old.
                if (time > DateTime.Now.AddMinutes(-1))
                {
                    // int.Parse throws if any id is blank or not a number.
                    var ids = parts[1].Split(",").Select(s => int.Parse(s)).ToList();
                    var result = _service.GetTaskFilesByIds(ids);

                    Response.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = Uri.EscapeDataString(result.Item1)
                    }.ToString();

                    var mediaType = "application/octet-stream";

                    return new FileStreamResult(new MemoryStream(result.Item2), mediaType)
                    {
                        FileDownloadName = result.Item1
                    };
                }
            }

            // A token that is undecodable, badly formed or expired gets 204 No Content rather than
            // an error.
            return NoContent();
        }
    }
}
