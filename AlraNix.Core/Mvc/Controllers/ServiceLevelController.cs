/*
 * Edits service levels: lists them and saves their display order, loads one level with a grid of
 * reaction and resolution times per priority, saves those times and uploaded files after a submit,
 * and serves or deletes the stored files. The overrides of EntityListController fill ViewData and
 * adjust the entity and its data context around a save. SaveOrder, RemoveFile and ViewFile each
 * open their own AlraNixDataContext and answer with a JSON result or raw bytes. Priority times go
 * from the grid built in EntityLoaded into form fields named reactiontime_ or resolutiontime_ plus
 * a priority id, and AfterSubmit reads them back.
 */
using System;
using LZMA;
using System.Linq;
using System.Security.Claims;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using AlraNix.Security;
using AlraNix.Common.Helpers;
using AlraNix.Common.ActionResult;
using AlraNix.Domain.Models;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editservicelevels")]
    public class ServiceLevelController : AlraNix.Web.Infrastructure.Controller.EntityListController<ServiceLevel, AlraNixDataContext>
    {
        /// <summary>
        /// Adds the non-system extensions to ViewData before the base listing runs. ToArray loads
        /// them before the context is disposed, so the view does not need the context.
        /// </summary>
        public override void List()
        {
            RegisterScript("jquery-ui.min.js", "servicelevel/list.js");
            using (var dc = new AlraNixDataContext())
            {
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }

            base.List();
        }

        /// <summary>
        /// Numbers service levels from 1 in the order their ids arrive in the ids[] form value. An
        /// id with no matching row is skipped and uses no number, so ids 7, 99, 3 with no row 99
        /// give 7 order 1 and 3 order 2. Any exception is sent back as an error AJAXResult instead
        /// of the empty success result.
        /// </summary>
        public void SaveOrder()
        {
            int[] ids = Common.Helpers.RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
            int sortOrder = 1;

            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    foreach (int id in ids)
                    {
                        ServiceLevel serviceLevel = dc.ServiceLevels.SingleOrDefault(s => s.Id == id);
                        if (serviceLevel != null)
                        {
                            serviceLevel.SortOrder = sortOrder;
                            sortOrder++;
                        }
                    }

                    // A single SubmitChanges after the loop writes all the new orders together.
                    dc.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
                return;
            }

            RenderJson(new AJAXResult());
        }

        /// <summary>
        /// Strips markup from Name and Description with XSSHelper. It then saves only when the
        /// change set holds updates, inserts or deletes, so an unchanged entity causes no save
        /// call.
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, ServiceLevel entity)
        {
            entity.Name = XSSHelper.ClearXXS(entity.Name);
            entity.Description = XSSHelper.ClearXXS(entity.Description);

            Domain.Models.Base.ModelChangedList changes = dc.GetChangeSet();
            if ((changes.Updates.Count > 0) || (changes.Inserts.Count > 0) || (changes.Deletes.Count > 0))
            {
                dc.SubmitChanges();
            }
        }

        /// <summary>
        /// Adds each posted file to the entity as a new ServiceLevelFile but does not save it; the
        /// SubmitChanges at the end of AfterSubmit writes them. If the maxfilesize setting is
        /// missing or not a number, TryParse leaves 0, and that 0 is passed to
        /// GetPostedFileContent. A file whose content comes back as an empty array is skipped.
        /// </summary>
        private void UploadFiles(ServiceLevel serviceLevel, IAlraNixIdentity user)
        {
            if (Request.Form.Files.Count > 0)
            {
                int maxFileSize = 0;
                int.TryParse(Common.Settings.GetFromDatabase("maxfilesize"), out maxFileSize);

                for (int i = 0; i < Request.Form.Files.Count; i++)
                {
                    var file = Request.Form.Files[i];
                    byte[] fileData = RequestHelper.GetPostedFileContent(file, maxFileSize);
                    if (fileData.Length > 0)
                    {
                        ServiceLevelFile serviceLevelFile = new ServiceLevelFile()
                        {
                            Data = fileData,
                            Created = DateTime.Now,
                            CreatorId = user.Id,
                            Name = System.IO.Path.GetFileName(file.FileName)
                        };
                        serviceLevel.ServiceLevelFiles.Add(serviceLevelFile);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes one file by id. On success it returns the fileid string it was given as the
        /// result Id. A fileid that does not parse becomes 0 through TryParse.
        /// </summary>
        public void RemoveFile(string fileid)
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                int fid;
                int.TryParse(fileid, out fid);

                ServiceLevelFile serviceLevelFile = dc.ServiceLevelFiles.Single(f => f.Id == fid);

                try
                {
                    dc.ServiceLevelFiles.Remove(serviceLevelFile);
                    dc.SubmitChanges();
                }
                catch (Exception ex)
                {
                    RenderJson(new AJAXResult(ex));
                    return;
                }

                AJAXResult result = new AJAXResult { Id = fileid };
                RenderJson(result);
            }
        }

        /// <summary>
        /// Sends a stored file as a download. The name uses the filename* form with UTF-8 and URL
        /// encoding, so names outside ASCII are kept.
        /// </summary>
        public void ViewFile(string fileid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int fid;
                int.TryParse(fileid, out fid);

                ServiceLevelFile serviceLevelFile = dc.ServiceLevelFiles.Single(f => f.Id == fid);

                Response.ContentType = "application/octet-stream";
                Response.Headers.Add("Content-Disposition", "attachment;filename*=UTF-8''" + UrlEncoder.Default.Encode(serviceLevelFile.Name));

                byte[] compressedData;
                // The stored bytes go through Extractor.ExtractBytes first. If that throws, the
                // bytes are sent as stored, so rows of either form can be downloaded.
                try
                {
                    compressedData = Extractor.ExtractBytes(serviceLevelFile.Data.ToArray());
                }
                catch
                {
                    compressedData = serviceLevelFile.Data.ToArray();
                }
                // Body.WriteAsync is awaited synchronously so the write completes before the
                // context is disposed.
                Response.Body.WriteAsync(compressedData)
                    .GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Sets up the edit form: the page assets, the priority grid, the user's time zone id and
        /// the non-system extensions.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, ServiceLevel serviceLevel)
        {
            RegisterStylesheet("servicelevel/servicelevel.css");
            RegisterScript("servicelevel/servicelevel.js", "jquery.timespan.js");

            var priorities = dc.Priorities.OrderBy(p => p.SortOrder).ToList();
            List<ServiceLevelPriority>
                serviceLevelPriorities = serviceLevel.ServiceLevelPriorities.ToList();

            // Left-joins every priority, in SortOrder order, to this level's rows, so the view
            // gets exactly one entry per priority. A priority with no row gets 0 and 0. For
            // example, priorities High and Low with only High set to 30 and 120 give High 30/120
            // and Low 0/0. New ServiceLevelPriority objects are built for display instead of
            // handing out the tracked rows.
            ViewData["servicelevelpriorities"] = (priorities.GroupJoin(serviceLevelPriorities, p => p.Id, slp => slp.PriorityId, (p, j) => new { p, j })
                .SelectMany(a => a.j.DefaultIfEmpty(new ServiceLevelPriority() { ServiceLevelId = 0, PriorityId = a.p.Id, ReactionTime = 0, ResolutionTime = 0 }),
                    (a, i) => new ServiceLevelPriority()
                              {
                                  ServiceLevel = serviceLevel,
                                  Priority = a.p,
                                  ReactionTime = i.ReactionTime,
                                  ResolutionTime = i.ResolutionTime
                              }
                )
            ).ToList();

            ViewData["timezoneid"] = Identity.TimeZoneId;
            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
        }

        /// <summary>
        /// For each priority it acts only when both form fields are present and both parse as
        /// integers. Otherwise that priority's stored row is left as it is.
        /// </summary>
        protected override void AfterSubmit(AlraNixDataContext dc, ServiceLevel serviceLevel)
        {
            foreach (Priority p in dc.Priorities.Select(p => p))
            {
                int reactionTime, resolutionTime;
                if (RequestHelper.QueryForm(Request, "reactiontime_" + p.Id.ToString()) != null)
                {
                    if (RequestHelper.QueryForm(Request, "resolutiontime_" + p.Id.ToString()) != null)
                    {
                        if (int.TryParse(RequestHelper.QueryForm(Request, "reactiontime_" + p.Id.ToString()), out reactionTime))
                        {
                            if (int.TryParse(RequestHelper.QueryForm(Request, "resolutiontime_" + p.Id.ToString()), out resolutionTime))
                            {
                                ServiceLevelPriority dbsp = dc.ServiceLevelPriorities.SingleOrDefault(r => (r.ServiceLevelId == serviceLevel.Id) && (r.PriorityId == p.Id));
                                // A positive value in either field keeps the row, updating it or
                                // creating it. If both values are 0 or below, an existing row is
                                // removed, so entering 0 and 0 clears the priority.
                                if (reactionTime > 0 || resolutionTime > 0)
                                {
                                    if (dbsp != null)
                                    {
                                        if (dbsp.ReactionTime != reactionTime)
                                        {
                                            dbsp.ReactionTime = reactionTime;
                                        }

                                        if (dbsp.ResolutionTime != resolutionTime)
                                        {
                                            dbsp.ResolutionTime = resolutionTime;
                                        }
                                    }
                                    else
                                    {
                                        dbsp = new ServiceLevelPriority
                                        {
                                            PriorityId = p.Id,
                                            ServiceLevelId = serviceLevel.Id,
                                            ReactionTime = reactionTime,
                                            ResolutionTime = resolutionTime
                                        };
                                        serviceLevel.ServiceLevelPriorities.Add(dbsp);
                                    }
                                }
                                else
                                {
                                    if (dbsp != null)
                                    {
                                        serviceLevel.ServiceLevelPriorities.Remove(dbsp);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Files are attached after the priority loop. The conditional SubmitChanges below then
            // saves the priority changes and the new files in one call.
            var identity = Principal.Identity as IAlraNixIdentity;
            UploadFiles(serviceLevel, identity);

            Domain.Models.Base.ModelChangedList changes = dc.GetChangeSet();
            if ((changes.Updates.Count > 0) || (changes.Inserts.Count > 0) || (changes.Deletes.Count > 0))
            {
                dc.SubmitChanges();
            }
        }
    }
}
