/*
 * Reads and stages files for company documents. Get loads a stored file by id, unpacks it when it
 * is LZMA-compressed and names it after its first linked document. Post turns uploaded form files
 * into temporary API file rows, removes rows older than two days and saves both changes in one
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;

namespace AlraNix.API.Domain.Services
{
    public class CompanyDocumentFileService : BaseService, ICompanyDocumentFileService, IFileService
    {
        private readonly AlraNix.Domain.Services.ISettingsService _settingsService;

        private IAlraNixIdentity Identity { get; set; }

        public CompanyDocumentFileService(AlraNix.Domain.Services.ISettingsService settingsService)
        {
            _settingsService = settingsService;
            // The identity comes from the HTTP context that is current when the service is
            // constructed.
            Identity = AppServicesHelper.HttpContext_Current.User.Identity as IAlraNixIdentity;
        }

        public TaskFileView Get(AlraNixDataContext dc, int id)
        {
            var file = dc.CompanyDocumentFiles.FirstOrDefault(f => f.Id == id);

            if (file == null)
                return null;

            byte[] content;
            
            try
            {
                // Stored bytes may or may not be compressed; if extraction throws, the raw bytes
                // are returned unchanged.
                content = LZMA.Extractor.ExtractBytes(file.File.ToArray());
            }
            catch
            {
                content = file.File.ToArray();
            }
            
            return new TaskFileView
            {
                Content = content,
                Name = file.CompanyDocuments.FirstOrDefault()?.Name
            };
        }

        public IEnumerable<string> Post(AlraNixDataContext dc, IEnumerable<Tuple<IFormFile, string, int?> > data)
        {
            var fileContainer = new List<ApiTempFile>();

            foreach (var d in data)
            {
                var file = d.Item1;
                if (file == null)
                    continue;

                // A given base name keeps the upload's extension: base "report" with file
                // "scan.pdf" gives "report.pdf". Without a base name, the upload's own file name
                // is used.
                var name = string.IsNullOrEmpty(d.Item2) ? Path.GetFileName(file.FileName) : $"{d.Item2}{Path.GetExtension(file.FileName)}";
                
                if (string.IsNullOrEmpty(Path.GetExtension(name)))
                {
                    // Throwing here aborts the whole batch before anything is saved, since
                    // SubmitChanges runs only after the loop.
                    throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.FileMustHaveExtention"), name));
                }

                var m = new ApiTempFile
                {
                    ContentType = file.ContentType,
                    Name = name,
                    Created = DateTime.Now,
                    Data = RequestHelper.GetPostedFileContent(file, 0),
                    TaskTypeFieldId = null
                };

                fileContainer.Add(m);
            }
            
            dc.ApiTempFiles.AddRange(fileContainer);

            // Temporary files created more than two days ago are purged in the same save as the
            // new uploads.
            var del = dc.ApiTempFiles.Where(x => x.Created.AddDays(2) < DateTime.Now);
            dc.ApiTempFiles.RemoveRange(del);
            
            dc.SubmitChanges();

            // Ids are read after SubmitChanges, once the new rows are saved.
            return fileContainer.Select(x => x.Id.ToString()).ToArray();
        }
    }
}
