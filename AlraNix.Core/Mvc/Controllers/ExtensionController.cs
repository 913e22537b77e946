/*
 * Backs the admin list and edit pages for extensions, showing only rows whose System flag is
 * false. Loading a non-system entity fills ViewData with the form entity and a lookup of its
 * extension data. BeforeSubmit later writes that data back from "ext_{id}" form fields as
 * re-serialized XML. SaveOrder takes an ordered id list from a post and answers with a JSON
 * AJAXResult. An extension with a Controller set may be redirected to that controller's Index
 * page.
 */
using AlraNix.Common.Helpers;
namespace AlraNix.Mvc.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Common;
    using Common.ActionResult;
    using Common.Helpers;
    using Domain.Models;
    using Domain.Services;
    using AlraNix.Web.Infrastructure.Controller;
    using Security;

    [AllowedRole("editsettings")]
    public class ExtensionController : EntityListController<Extension, AlraNixDataContext>
    {
        public override void List()
        {
            using (var dc = new AlraNixDataContext())
            {
                // The array is materialized here, before the data context is disposed at the end
                // of the using block.
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }
            base.List();
        }

        public override void Save()
        {
            RegisterScript("extension/form.js", "jquery.elastic.js");

            base.Save();
        }

        public void SaveOrder()
        {
            var ids = RequestHelper.GetIdsFromString(Request.QueryForm("ids[]"));

            // Positions start at 1 and advance only for ids that match a row, so for ids 5, 9, 3
            // where 9 matches nothing, 5 gets 1 and 3 gets 2.
            var i = 1;

            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    foreach (var id in ids)
                    {
                        var extension = dc.TaskTypes.SingleOrDefault(s => s.Id == id);
                        if (extension != null)
                        {
                            extension.SortOrder = i;
                            i++;
                        }
                    }

                    // All new positions are saved together in one SubmitChanges call after the
                    // loop.
                    dc.SubmitChanges();
                }
            }
            catch (Exception e)
            {
                // On failure only this error result is rendered.
                RenderJson(new AJAXResult(e));
                return;
            }

            RenderJson(new AJAXResult());
        }


        protected override void EntityLoaded(AlraNixDataContext dc, Extension entity)
        {
            // can't edit system extension
            if (entity == null || entity.System)
            {
                return;
            }

            // redirect to the extension's own controller if an action is set
            RedirectToExtension(entity);
            
            RegisterScript("table.js", "extension/form.js", "jquery.elastic.js");

            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();

            // form
            ViewData["entity"] = entity;

            // create extension data lookup table
            var  entities = dc.ExtensionsData.Where(ed => ed.ExtensionId == entity.Id)
                .ToDictionary(e => e.Id, e => e.Data == null ? "" : e.Data.ToString());
            // Keys are ExtensionsData ids, matching the "ext_{id}" field names read by
            // BeforeSubmit, and null Data becomes an empty string.
            ViewData["entities"] = entities;
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, Extension extension)
        {
            foreach (var ed in dc.ExtensionsData.Where(ed => ed.ExtensionId == extension.Id))
            {
                // A non-empty field is parsed as XML and stored re-serialized, so "<a/>" is saved
                // as "<a />"; malformed XML makes XElement.Parse throw, and an empty or missing
                // field sets Data to null.
                ed.Data = !string.IsNullOrEmpty(Request.QueryForm("ext_" + ed.Id))
                          ? System.Xml.Linq.XElement.Parse(Request.QueryForm("ext_" + ed.Id)).ToString()
                          : null;
            }
        }

        public void RemoveSession()
        {
        }

        private void RedirectToExtension(Extension extension)
        {
            // Nothing happens when Action is empty.
            if (string.IsNullOrEmpty(Action))
            {
                return;
            }

            if (!extension.System && !string.IsNullOrEmpty(extension.Controller))
            {
                // An extension is an MVC controller (Sqleditor/{action}), so its page is its Index.
                Response.Redirect(ViewData["Base"] + extension.Controller + "/Index");
            }
        }

    }
}
