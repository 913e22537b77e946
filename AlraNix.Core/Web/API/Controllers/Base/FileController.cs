using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Helpers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Common.Helpers;

namespace AlraNix.Web.API.Controllers.Base
{
    /// <summary>
    /// Serves stored files for download and saves uploaded ones through the service: what the
    /// company document and task file controllers share.
    /// </summary>
    public class FileController<TService> : BaseController<TService> where TService : IFileService
    {
        public FileController(TService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpGet("{id}")]
        public IActionResult GetFile(int id)
        {
            // A null result and a file with empty content both fall through to the same 404, which
            // tells the caller the file is missing or not visible to them.
            var fileToRetrieve = Service.Get(DataContext, id);
            if (fileToRetrieve != null && (fileToRetrieve.Content != null && fileToRetrieve.Content.Length != 0))
            {
                var stream = new MemoryStream(fileToRetrieve.Content);

                Response.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = fileToRetrieve.Name
                }.ToString();

                string ct = "application/octet-stream";

                // Content type is always octet-stream, whatever the stored name's extension;
                // FileDownloadName also sets the attachment disposition.
                return new FileStreamResult(stream, ct) { FileDownloadName = fileToRetrieve.Name };
            }
            return HttpResponseMessage(HttpStatusCode.NotFound, string.Format("Нет файла с ID = {0} или у вас недостаточно прав для просмотра этого файла", id));
        }
        
        [HttpPost]
        public object Post()
        {
            // Reading Request.Form on a non-form body would throw, so this check runs first and
            // answers 415.
            if (!Request.HasFormContentType)
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            var httpContext = AppServicesHelper.HttpContext_Current;
            var request = httpContext.Request;

            try
            {
                // Each tuple is (file, display name, null); the third slot is never filled here.
                var models = new List<Tuple<IFormFile, string, int?>>();
                var form = request.Form;

                foreach (var file in form.Files)
                {
                    // The display name comes from a form field named after the file part plus
                    // "Name", e.g. part "doc1" reads "doc1Name".
                    var name = RequestHelper.QueryForm(request, $"{file.Name}Name");
                    Tuple<IFormFile, string, int?> fields = null;
                    fields = new Tuple<IFormFile, string, int?>(file, name, null);

                    models.Add(fields);
                }

                // Any failure inside the service, including a missing name, becomes a 400 with the
                // exception message.
                var names = Service.Post(DataContext, models);

                // Saved names are joined with ", "; an empty form returns an empty string.
                return new
                {
                    Data = string.Join(", ", names)
                };
            }
            catch (Exception e)
            {
                var notes = "Файл(ы) не сохранены.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, notes, e.Message);
            }

        }
    }
}
