/*
 * Admin controller for priorities, with a sortable list, an edit form that uploads a small icon,
 * and an AJAX action that rewrites the sort order. On save the name is cleaned and falls back to
 * "Priority" when empty. The name and description texts are written into their XML fields. A new
 * priority must come with at least one uploaded file, and a file16 upload is scaled and saved
 * under ~/img/priorities with a GUID name. SaveOrder takes ids in display order and numbers them
 * from 1.
 */
using System;
using System.IO;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using SixLabors.ImageSharp;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер приоритетов
    /// </summary>
    [AllowedRole("editsettings")]
    public class PriorityController : EntityListController<Priority, AlraNixDataContext>
    {
        /// <summary>
        /// Список
        /// </summary>
        public override void List()
        {
            RegisterScript(new[] { "jquery-ui.min.js", "priority/list.js" });
            using (var dc = new AlraNixDataContext())
            {
                //список расширений
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }
            base.List();
        }

        protected override void EntityLoaded(AlraNixDataContext dc, Priority entity)
        {
            RegisterScript(new[] { "priority/priority.js" });
            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
        }

        /// <summary>
        /// вызывается перед выполнением запроса на сохранение
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, Priority priority)
        {
            // ClearXXS runs twice on the same input; if the cleaned result is null or empty, the
            // stored name becomes "Priority".
            var name = !string.IsNullOrEmpty(XSSHelper.ClearXXS(priority.Name)) ? XSSHelper.ClearXXS(priority.Name) : "Priority";
            priority.Name = name;
            priority.NameXml = priority.Name.SetCurrentLanguageText(priority.NameXml);
            priority.DescriptionXml = priority.Description.SetCurrentLanguageText(priority.DescriptionXml);

            // Only a new entity (Id 0) needs a file, and any uploaded file counts, not only
            // file16; an existing priority saved without file16 keeps its Image16 unchanged.
            if (Request.Form.Files.Count == 0 && priority.Id == 0)
                throw new ArgumentException(ResourceHelper.GeneralResource("Settings.ImageFileNotSpecified"));

            if (Request.Form.Files["file16"] != null && Request.Form.Files["file16"].Length > 0)
            {
                var file = Request.Form.Files["file16"];
                var extension = Path.GetExtension(file.FileName);
                var extentions = new[] { "jpg", "gif", "png", "bmp", "ico" };
                // The saved name is a new GUID plus the uploaded file's extension, so icon.png
                // becomes <guid>.png and the client's file name never reaches the disk path.
                var fileName = string.Format("{0}{1}", Guid.NewGuid(), extension);
                if (!fileName.CheckExtentionValid(extentions))
                {
                    throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"), string.Join(", ", extentions)));
                }
                var path = MapPath(string.Format("~/img/priorities/{0}", fileName));

                // The file name is assigned before the scaled image is written to the mapped path;
                // an exception from scaling or saving leaves BeforeSubmit by throwing.
                priority.Image16 = fileName;
                file.OpenReadStream().ScaleImage(48, 16).Save(path);
            }
        }

        /// <summary>
        /// Сохраняет список типов
        /// </summary>
        public void SaveOrder()
        {
            //массив идентификаторов, в порядке по мере увеличения SortOrder
            var pIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
            // Ranks start at 1 and rise only for ids that match a priority, so unknown ids leave
            // no gaps: for ids 5, 99, 3 with 99 missing, 5 gets 1 and 3 gets 2.
            var order = 1;
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    foreach (var pd in pIds)
                    {
                        // One query per id; if more than one row matched, SingleOrDefault would
                        // throw, and the catch below would render that as an error result.
                        var problem = dc.Priorities.SingleOrDefault(p => p.Id == pd);
                        if (problem == null)
                        {
                            continue;
                        }

                        problem.SortOrder = order;
                        order++;
                    }

                    // All the new sort orders are written in one SubmitChanges call after the
                    // loop.
                    dc.SubmitChanges();
                }
            }
            catch (Exception err)
            {
                // After an error only the error result is rendered.
                RenderJson(new AJAXResult(err));
                return;
            }

            // Reached only when the save succeeded; it renders an AJAXResult that carries no
            // error.
            RenderJson(new AJAXResult());
        }
    }
}
