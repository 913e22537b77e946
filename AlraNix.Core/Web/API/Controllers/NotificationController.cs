/*
 * Accepts a form describing an email notification and copies its Body, Recipients and Subject
 * fields, plus any uploaded files, into a NotificationEdit. It then asks the notification service
 * to send it along with the raw request. Success answers 201, and any exception from the service
 * answers 400 with the reason appended.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Services;

using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Helpers;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class NotificationController : BaseController<INotificationService>
    {
        public NotificationController(INotificationService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpPost]
        public IActionResult Post()
        {
            // The request is read through the helper's current HttpContext rather than through
            // action parameters. The body must therefore be form-encoded, because reading Form on
            // other content types throws, and this happens outside the try block.
            var httpContext = AppServicesHelper.HttpContext_Current;
            var request = httpContext.Request;
            var form = request.Form;

            var model = new NotificationEdit();

            model.Body = form["Body"];
            model.Recipients = form["Recipients"];
            model.Subject = form["Subject"];


            // Files keeps its default value when nothing was uploaded.
            if (request.Form.Files.Count > 0)
            {
                model.Files = request.Form.Files;
            }

            try
            {
                Service.Send(DataContext, request, model);
            }
            catch (Exception ex)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось сохранить email-уведомление. Причина: " + ex.Message);
            }

            return CreateResponse(HttpStatusCode.Created, "Уведомление успешно сохранено.");
        }
    }
}
