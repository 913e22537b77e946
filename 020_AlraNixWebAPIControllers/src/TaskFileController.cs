using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Helpers;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Common.Helpers;

namespace AlraNix.Web.API.Controllers
{
    /// <summary>
    /// Serves the files of requests the caller may see, and takes uploads whose ids are then sent
    /// as FileTokens of a request.
    /// </summary>
    public class TaskFileController : BaseController<ITaskFileService>
    {
        public TaskFileController(ITaskFileService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpGet("{id}")]
        public IActionResult GetFile(int id)
        {
            // The service gives null for a missing file and for a request the caller may not see.
            var fileToRetrieve = Service.Get(DataContext, id);
            if (fileToRetrieve != null && (fileToRetrieve.Content != null && fileToRetrieve.Content.Length != 0))
            {
                var stream = new MemoryStream(fileToRetrieve.Content);

                Response.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = fileToRetrieve.Name
                }.ToString();

                return new FileStreamResult(stream, "application/octet-stream") { FileDownloadName = fileToRetrieve.Name };
            }
            return HttpResponseMessage(HttpStatusCode.NotFound, string.Format("Нет файла с ID = {0} или у вас недостаточно прав для просмотра этого файла", id));
        }

        [HttpPost]
        public object Post()
        {
            if (!Request.HasFormContentType)
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            var request = AppServicesHelper.HttpContext_Current.Request;

            try
            {
                // Each tuple is (file, display name from the form field "<part>Name", null).
                var models = new List<Tuple<IFormFile, string, int?>>();

                foreach (var file in request.Form.Files)
                {
                    var name = RequestHelper.QueryForm(request, $"{file.Name}Name");
                    models.Add(new Tuple<IFormFile, string, int?>(file, name, null));
                }

                var names = Service.Post(DataContext, models);

                // The saved ids, joined with ", ", are the FileTokens of a request.
                return new
                {
                    Data = string.Join(", ", names)
                };
            }
            catch (Exception e)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Файл(ы) не сохранены.", e.Message);
            }
        }
    }
}
