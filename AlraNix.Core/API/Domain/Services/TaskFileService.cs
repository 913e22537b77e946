/*
 * Handles task attachments: one path returns a stored file's content to the current user, the
 * other stages uploaded files as temporary rows and returns their IDs. Get checks access through
 * the task's service membership, role permissions and the task service before it reads any data.
 * Post validates each upload against a size limit stored in the settings, then saves the new rows
 * and deletes a batch of old ones in a single submit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.API.Toolkit;
using LZMA;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.API.Domain.Services
{
    public class TaskFileService : BaseService, ITaskFileService, IFileService
    {

        private readonly AlraNix.Domain.Services.ITaskService _taskService;
        private readonly AlraNix.Domain.Services.ISettingsService _settingsService;
        /// <summary>
        /// Set once in the constructor from the current HTTP context's user; the `as` cast leaves
        /// it null if that identity is not an IAlraNixIdentity.
        /// </summary>
        private IAlraNixIdentity Identity { get; set; }

        public TaskFileService( AlraNix.Domain.Services.ITaskService taskService,
            AlraNix.Domain.Services.ISettingsService settingsService)
        {
            _taskService = taskService;
            _settingsService = settingsService;
            Identity = AppServicesHelper.HttpContext_Current.User.Identity as IAlraNixIdentity;
        }

        /// <summary>
        /// Returns null in four cases: the file is missing, its task is missing, the user has no
        /// non-deleted membership in the task's service, or CanView refuses access.
        /// </summary>
        public TaskFileView Get(AlraNixDataContext dc, int id)
        {
            var file = dc.TaskFiles.FirstOrDefault(f => f.Id == id);

            if (file != null)
            {
                var task = dc.Tasks.FirstOrDefault(t => t.Id == file.TaskId);

                if (task == null)
                {
                    return null;
                }

                var role = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == task.ServiceId &&
                    su.UserId == Identity.Id && !su.IsDeleted).Select(x => x.Role).FirstOrDefault();

                if (role == null)
                {
                    return null;
                }


                // Permission aliases are lowercased before CanView receives them.
                var permissions = dc.RolePermissions.Where(x => x.RoleId == role.Id)
                    .Select(x => x.Permission.Alias.ToLower()).ToArray();

                var user = dc.Users.First(x => x.Id == Identity.Id);

                if (!_taskService.CanView(dc, task.Id, user, permissions, task.MassIncidents))
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
    
            byte[] compressedTaskFile;
            // Stored data may or may not be compressed, so any extraction failure falls back to
            // returning the raw bytes unchanged.
            try
            {
                compressedTaskFile = Extractor.ExtractBytes(file.Data.ToArray());
            }
            catch
            {
                compressedTaskFile = file.Data.ToArray();
            }

            var fileUnarchived = new TaskFileView
            {
              Content = compressedTaskFile,
              Name = file.Name
            };

            return fileUnarchived;
        }

        /// <summary>
        /// Each tuple holds the uploaded file, an optional base name that replaces the original
        /// name, and an optional task type field ID; entries with a null file are skipped.
        /// </summary>
        public IEnumerable<string> Post(AlraNixDataContext dc, IEnumerable<Tuple<IFormFile, string, int?>> data)
        {
            int maxFilesize = _settingsService.GetFromDatabase<int>("maxfilesize");
            var files = new List<ApiTempFile>();

            foreach (var d in data)
            {
                var file = d.Item1;
                if (file != null)
                {
                    // For example, the base name "report" with the upload "a.pdf" gives
                    // "report.pdf", and an empty base name keeps "a.pdf".
                    string fileName = String.IsNullOrEmpty(d.Item2) ? Path.GetFileName(file.FileName) : $"{d.Item2}{Path.GetExtension(file.FileName)}";
                    if (String.IsNullOrEmpty(Path.GetExtension(fileName)))
                    { 
                        throw new Exception(
                            String.Format(ResourceHelper.GeneralResource("Common.FileMustHaveExtention"), fileName));
                    }

                    // The setting is in kilobytes, and zero or a negative value disables the
                    // check; for example, 500 allows up to 512000 bytes.
                    if (maxFilesize > 0 && file.Length > maxFilesize * 1024)
                    {
                        throw new Exception(
                            String.Format(CultureInfo.InvariantCulture,
                                ResourceHelper.GeneralResource("Errors.BigFileUpload"),
                                maxFilesize));
                    }

                    var apiTempFile = new ApiTempFile
                    {
                        ContentType = file.ContentType,
                        Name = fileName,
                        Created = DateTime.Now,
                        Data = RequestHelper.GetPostedFileContent(file, maxFilesize),
                        TaskTypeFieldId = d.Item3
                    };
                    files.Add(apiTempFile);
                }
            }


            dc.ApiTempFiles.AddRange(files);

            // Removes at most 10 temporary rows older than two days on each call, which keeps the
            // cleanup work small for every upload.
            var thouldBeDeleted =
                dc.ApiTempFiles.Where(x => x.Created.AddDays(2) < DateTime.Now).Take(10).ToList();

            if (thouldBeDeleted.Any())
            {
                dc.ApiTempFiles.RemoveRange(thouldBeDeleted);
            }

            // Row IDs are only assigned when the changes are submitted, so the returned ID strings
            // must be read after this call.
            dc.SubmitChanges();

            return files.Select(x => x.Id.ToString()).ToArray();
        }
    }
}
