/*
 * Attaches files to a task from several sources in one request: temporary API uploads picked by
 * token, multipart form files, files staged earlier under a task token, base64 screenshot form
 * fields, file inputs for the task type's fields, and stored screenshots picked by id. Every file
 * added in one call shares the batch number taken at the start. Both methods OR flags into the
 * caller's ref notificationEvent and updatedColumns and refresh the task's file cache after
 * adding. Nothing runs without a current HTTP context.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Web;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Helpers;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
    public class TaskFileService : ITaskFileService
    {
        /// <summary>
        /// Flags are combined with |=, so flags the caller set before are kept. oldBrowser chooses
        /// between the multipart path and the task-token path, and canEditMainFieldFiles gates
        /// both. isFileRequired with taskHasFiles demands at least one file without a FieldId. A
        /// missing required file throws ArgumentException, and an empty or extensionless upload
        /// throws a plain Exception.
        /// </summary>
        public void UploadFiles(AlraNixDataContext dc, Task task, int maxFileSize, ref NotificationEvent notificationEvent, ref UpdatedColumns updatedColumns, IAlraNixIdentity user, System.Collections.Generic.IEnumerable<int> tokens, bool isFileRequired = false, bool taskHasFiles = false, bool canEditMainFieldFiles = true, bool oldBrowser = true)
        {
            if (AppServicesHelper.HttpContext_Current == null)
            {
                return;
            }

            var request = AppServicesHelper.HttpContext_Current.Request;
            var utcNow = DateTime.Now;
            // One batch number for every file added in this call, so they are grouped together.
            var nextBatchNumber = TaskHelper.GetNextBatchNumber(dc, task);
            // The tokens are the ids of files uploaded beforehand through the API (api/TaskFile).
            var tempFiles = dc.ApiTempFiles.Where(x => tokens.Contains(x.Id)).ToList();
            foreach (var tempFile in tempFiles)
            {
                task.AddTaskFile(new TaskFile { Data = tempFile.Data, Created = utcNow, CreatorId = user.Id, Name = tempFile.Name, Batch = nextBatchNumber, FieldId = tempFile.TaskTypeFieldId });
                // Deleting the temp record means the same token cannot attach the data a second
                // time once changes are saved.
                dc.ApiTempFiles.Remove(tempFile);
                updatedColumns |= UpdatedColumns.FileListChanged;
                notificationEvent |= NotificationEvent.TaskChanged;
                TaskCacheHelper.CacheFiles(task, dc);
            }
            // Temp files from tokens are attached before this check, so a request without form
            // content still gets them.
            if (!(request.HasFormContentType && request.Form != null))
            {
                return;
            }

            if (canEditMainFieldFiles)
            {
                if (oldBrowser)
                {
                    // With no uploaded parts and no screenshot fields, the method ends here and
                    // the required check relies only on taskHasFiles.
                    if (request.Form.Files.Count <= 0)
                    {
                        // When screenshot keys exist, control falls through, so the screenshot
                        // loop and the later required check still run.
                        if (request.Form.Keys.All(k => !k.StartsWith("attachscreenshots")))
                        {
                            if (isFileRequired && !taskHasFiles)
                            {
                                throw new ArgumentException(ResourceHelper.GeneralResource("Task.FilesAreRequired"));
                            }

                            return;
                        }
                    }
                    else
                    {
                        // Only parts whose form name starts with "file" are taken here; parts
                        // named "field<id>" are handled by the field loop below.
                        foreach (var postedFile in request.Form.Files.Where(s => s.Name.StartsWith("file")))
                        {
                            if (postedFile == null || string.IsNullOrEmpty(postedFile.FileName))
                            {
                                continue;
                            }

                            var fileContent = RequestHelper.GetPostedFileContent(postedFile, maxFileSize);
                            if (fileContent.Length == 0)
                            {
                                throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.EmptyFile"), Path.GetFileName(postedFile.FileName)));
                            }

                            // For names that resolve to JPEG, the bytes from GetPostedFileContent
                            // are replaced by the re-oriented image, read from a fresh stream of
                            // the upload.
                            if (ImageHelper.GetImageFormat(postedFile.FileName) == Common.Enums.ImageFormat.Jpeg)
                            {
                                fileContent = ImageHelper.ResetImageOrientation(postedFile.OpenReadStream()).ToArray();
                            }

                            var taskFile = new TaskFile
                            {
                                Data = fileContent,
                                Created = utcNow,
                                CreatorId = user.Id,
                                Name = Path.GetFileName(postedFile.FileName),
                                Batch = nextBatchNumber
                            };
                            // A name such as "report" is rejected, while "report.pdf" passes.
                            if (!taskFile.Name.Contains('.'))
                            {
                                throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.FileMustHaveExtention"), taskFile.Name));
                            }

                            task.AddTaskFile(taskFile);
                            updatedColumns |= UpdatedColumns.FileListChanged;
                            notificationEvent |= NotificationEvent.TaskChanged;
                        }
                    }
                }
                else
                {
                    // Files uploaded earlier are tagged with a token and have no task yet. Here
                    // they are claimed by clearing the token and setting this call's batch.
                    var taskToken = request.Form["taskToken"].ToString();
                    if (!string.IsNullOrEmpty(taskToken))
                    {
                        var files = dc.TaskFiles.Where(tf => tf.TaskToken == taskToken && tf.TaskId == null);
                        if (files.Any())
                        {
                            foreach (var file in files)
                            {
                                file.TaskToken = null;
                                file.Batch = nextBatchNumber;
                                task.AddTaskFile(file);
                            }

                            updatedColumns |= UpdatedColumns.FileListChanged;
                            notificationEvent |= NotificationEvent.TaskChanged;
                        }
                    }
                }
            }

            // Each value is split at commas and the second piece is decoded as base64, as in
            // "data:image/png;base64,<payload>". The name comes from a companion field, so key
            // attachscreenshots1 pairs with nameattachscreenshots1.
            foreach (var key in request.Form.Keys.Where(k => k.StartsWith("attachscreenshots")))
            {
                var base64 = request.Form[key].ToString().Split(',')[1];
                var name = request.Form["name" + key];
                var fileContent = Convert.FromBase64String(base64);
                var taskFile = new TaskFile
                {
                    Data = fileContent,
                    Created = utcNow,
                    CreatorId = user.Id,
                    Name = !string.IsNullOrEmpty(name) ? name + ".png" : "ScreenShot " + System.DateTime.Now.ToDateString() + ".png",
                    Batch = nextBatchNumber
                };
                task.AddTaskFile(taskFile);

                updatedColumns |= UpdatedColumns.FileListChanged;
                notificationEvent |= NotificationEvent.TaskChanged;
            }

            // Runs after all main-file sources, so a file from any of them counts. Files with a
            // FieldId do not, such as temp files bound to a type field.
            if (isFileRequired && !taskHasFiles)
            {
                if (!task.TaskFiles.Any(x => !x.FieldId.HasValue))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Task.FilesAreRequired"));
                }
            }

            // Only File-type fields of the task's own type are scanned. This runs whatever
            // canEditMainFieldFiles and oldBrowser are set to.
            if (task.TypeId > 0)
            {
                foreach (var taskTypeField in dc.TaskTypeFields.Where(ttf => ttf.TypeId == task.TypeId
                                                                            && ttf.FieldTypeId == (int)FieldType.File))
                {
                    // Matches form parts by name. For example, field id 12 matches the part
                    // "field12", and parts of zero length are skipped.
                    string key = "field" + taskTypeField.Id.ToString();
                    for (int i = 0; i < request.Form.Files.Count; i++)
                    {
                        if (request.Form.Files[i].Name != key || request.Form.Files[i].Length <= 0)
                        {
                            continue;
                        }

                        var file = request.Form.Files[i];
                        TaskFile tf = new TaskFile();
                        byte[] data = new byte[file.Length];
                        file.OpenReadStream().Read(data, 0, (int)file.Length);
                        try
                        {
                            // Field files are stored LZMA-compressed. If compression throws, the
                            // raw bytes are stored instead, so stored data may be either form.
                            tf.Data = LZMA.Compressor.CompressBytes(data);
                        }
                        catch
                        {
                            tf.Data = data;
                        }
                        tf.IsDeleted = false;
                        tf.FieldId = taskTypeField.Id;
                        tf.Name = Path.GetFileName(file.FileName);
                        tf.Created = utcNow;
                        tf.CreatorId = user.Id;
                        tf.Batch = nextBatchNumber;
                        task.AddTaskFile(tf);
                        notificationEvent |= NotificationEvent.TaskChanged;
                        // This is a separate flag from FileListChanged, so callers can tell
                        // main-list changes apart from field-file changes.
                        updatedColumns |= UpdatedColumns.AdditionalFieldFileChanged;
                    }
                }
            }

            // The cache is refreshed once at the end if any source set either flag.
            if (updatedColumns.HasFlag(UpdatedColumns.FileListChanged) || updatedColumns.HasFlag(UpdatedColumns.AdditionalFieldFileChanged))
            {
                TaskCacheHelper.CacheFiles(task, dc);
            }
        }

        /// <summary>
        /// Copies previously stored screenshots, chosen by ids in the "screenshotsids" form field,
        /// into the task as files sharing one batch. It then deletes them from the Screenshots set.
        /// </summary>
        public void SaveScreenshots(AlraNixDataContext dc, Task task, ref NotificationEvent notificationEvent, ref UpdatedColumns updatedColumns, IAlraNixIdentity user)
        {
            if (AppServicesHelper.HttpContext_Current == null)
            {
                return;
            }

            var request = AppServicesHelper.HttpContext_Current.Request;

            if (!(request.HasFormContentType && request.Form != null))
            {
                return;
            }

            int[] ids = RequestHelper.GetIdsFromString((string)request.Form["screenshotsids"]);
            // With no ids the method returns before touching the flags or the cache.
            if (ids.Length == 0)
            {
                return;
            }

            // The query is deferred: it is enumerated once to add files and again by RemoveRange
            // below.
            var screenhots = dc.Screenshots.Where(s => ids.Contains(s.Id));
            var nextBatchNumber = TaskHelper.GetNextBatchNumber(dc, task);

            foreach (var screenhot in screenhots)
            {
                var file = new TaskFile
                {
                    Data = screenhot.Image,
                    Created = DateTime.Now,
                    CreatorId = user.Id,
                    Name = screenhot.Name,
                    Batch = nextBatchNumber
                };
                task.AddTaskFile(file);
            }

            TaskCacheHelper.CacheFiles(task, dc);

            // These flags are set whenever ids were posted, even if none matched a stored
            // screenshot.
            updatedColumns |= UpdatedColumns.FileListChanged;
            notificationEvent |= NotificationEvent.TaskChanged;

            dc.Screenshots.RemoveRange(screenhots);
            // Besides the copied ones, any screenshot created more than one hour before now is
            // removed too, whichever task it relates to.
            dc.Screenshots.RemoveRange(dc.Screenshots.Where(s => s.Created.AddHours(1) < System.DateTime.Now));
        }
    }
}
