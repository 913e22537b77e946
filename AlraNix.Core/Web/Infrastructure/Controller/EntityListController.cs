/*
 * Adds editing on top of the read-only entity controller. Create shows an empty form, Save loads
 * or creates an entity, fills it from the request and submits it, Delete removes one or several
 * records, and Error shows a failed save again from session data. Each action opens its own data
 * context and answers as JSON when the request carries a "json" value, otherwise as a rendered
 * view. Save calls its virtual hooks in a fixed order around request initialization and submit, so
 * subclasses can inspect or adjust the entity at each step. A failed save in the view path stores
 * the entity and its errors in session under ErrorEntity and ErrorText, and the error action reads
 * them back.
 */
using System;
using System.Collections.Generic;
using SqlException = System.Data.Common.DbException;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.Serialization.Json;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Domain;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace AlraNix.Web.Infrastructure.Controller
{
    /// <summary>
    /// The new() constraint on the data context lets each action create and dispose its own
    /// context, so no tracked state carries over between requests.
    /// </summary>
    public class EntityListController<TEntity, TDataContext> : ReadOnlyEntityController<TEntity, TDataContext>
        where TEntity : class, IEntity, new()
        where TDataContext : DbContext, ISubmitChanges, new()
    {
        /// <summary>
        /// Set to true only in Save's insert branch, where it makes Save reload the entity after
        /// submit.
        /// </summary>
        protected bool NewEntity { get; set; }

        protected virtual void BeforeEntityInitialized(TDataContext dc, TEntity entity)
        {
        }

        protected virtual void AfterEntityInitialized(TDataContext dc, TEntity entityBefore, TEntity entity)
        {
        }

        /// <summary>
        /// The default returns the same reference, so AfterEntityInitialized sees identical objects
        /// as before and after state unless an override returns a separate copy. It is called only
        /// for existing records.
        /// </summary>
        protected virtual TEntity CopyEnityBeforeInitialize(TDataContext dc, TEntity entity)
        {
            return entity;
        }

        protected virtual void BeforeSubmit(TDataContext dc, TEntity entity)
        {
        }

        protected virtual void AfterSubmit(TDataContext dc, TEntity entity)
        {
        }

        /// <summary>
        /// Receives only the entities that were found and marked for removal, before the changes
        /// are submitted. Ids with no matching row are not in the list.
        /// </summary>
        protected virtual void EntityDeleted(TDataContext dc, List<TEntity> deleted)
        {
        }

        public virtual void Create()
        {

            if (String.IsNullOrEmpty(TemplatePath))
                TemplatePath = "~/views/" + Name + "/form.haml";
            // The page layout is applied only when the request has no "nolayout" value, so the
            // form can be loaded into another page without it.
            if (String.IsNullOrEmpty(LayoutPath) && String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                LayoutPath = "~/views/layouts/page.haml";
            using (var dc = new TDataContext())
            {
               TEntity entity=new TEntity();
                // The entity here is a plain new instance that is never added to the context, so
                // nothing is saved by this action.
                EntityLoaded(dc, entity);
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    RenderJson(entity);
                    return;
                }
                else
                {
                    ViewData["entity"] = entity;
                    RegisterFormScripts();
                    RenderView();
                }
            }
        }

        public override void View(string entityid)
        {
            RegisterFormScripts();
            base.View(entityid);
        }

        public virtual void RegisterFormScripts()
        {
            RegisterScript(new string[] { "form.js", "jquery.validate.pack.js", "jquery.validate.additional.js" });
            // For any language other than English, localized validation messages are added only if
            // their file exists under wwwroot/js. For example, Language "RU" looks for
            // jquery.validate.messages-ru.js.
            if (Language.ToUpper() != "EN")
            {
                var messagesScript = String.Format("jquery.validate.messages-{0}.js", Language.ToLower());
                var messagesScriptPath = Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, "wwwroot", "js/" + messagesScript);
                if (System.IO.File.Exists(messagesScriptPath))
                    RegisterScript(new string[] { messagesScript });
            }
            // Per-controller form script and stylesheet are optional and are registered only when
            // present on disk.
            if (System.IO.File.Exists(MapPath(String.Format(CultureInfo.InvariantCulture, "~/js/{0}/form.js", Name))))
                RegisterScript(new string[] { String.Format(CultureInfo.InvariantCulture, "{0}/form.js", Name) });
            if (System.IO.File.Exists(MapPath(string.Format(CultureInfo.InvariantCulture, "~/css/{0}/form.css", Name))))
                RegisterStylesheet(new string[] { String.Format(CultureInfo.InvariantCulture, "{0}/form.css", Name) });
        }

        public virtual void Save()
        {
            using (var dc = new TDataContext())
            {
                int id = 0;
                var entity = default(TEntity);
                try
                {
                    // An empty id leaves id at 0, which means insert. A non-numeric id such as
                    // "abc" throws and lands in the general catch below. "12" updates record 12,
                    // while "0" or a negative number also inserts.
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) && !Int32.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
                        throw new Exception("Неправильный идентификатор");
                    if (id > 0)
                    {
                        // If no row has this Id, entity is null and is passed as null to the hooks
                        // and to request initialization.
                        entity = dc.Set<TEntity>().Where("Id = @0", id).FirstOrDefault();
                        BeforeEntityInitialized(dc, entity);
                        TEntity enityBeforaInitialize = CopyEnityBeforeInitialize(dc, entity);
                        RequestHelper.InitializeFromRequest<TEntity>(Request, entity);
                        AfterEntityInitialized(dc, enityBeforaInitialize, entity);
                    }
                    else
                    {
                        // The proxy is added to the set before request values are applied, so the
                        // context tracks it as an insert. AfterEntityInitialized gets a fresh
                        // empty instance as its before state.
                        entity = dc.Set<TEntity>().CreateProxy();
                        dc.Set<TEntity>().Add(entity);
                        BeforeEntityInitialized(dc, entity);
                        RequestHelper.InitializeFromRequest<TEntity>(Request, entity);
                        AfterEntityInitialized(dc, new TEntity(), entity);
                        NewEntity = true;
                    }
                    BeforeSubmit(dc, entity);
                    dc.SubmitIfChanged();
                    AfterSubmit(dc, entity);
                    // Stores the parsed id, which stays 0 for a new record.
                    Session.SetInt32(Name + "_changed", id);
                    ViewData["postback"] = true;
                }
                catch (AlraNixWebException)
                {
                    // These exceptions are rethrown unchanged instead of being shown as form
                    // errors.
                    throw;
                }
                catch (SqlException x)
                {
                    // Database errors are wrapped before reporting. The JSON path answers at once,
                    // while the view path collects them and goes on to show the form again.
                    var ex = SqlExceptionHelper.WrapException(x);
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                        ViewData.Exceptions.Add(ex);
                }
                catch (DbUpdateException x)
                {
                    var ex = SqlExceptionHelper.WrapException(x);
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                        ViewData.Exceptions.Add(ex);
                }
                catch (Exception ex)
                {
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                        ViewData.Exceptions.Add(ex);
                }
                // After an insert, reloading brings back values the database generated, such as
                // the new Id. This runs even when the save failed.
                if (NewEntity)
                    dc.Entry(entity).Reload();

                EntityLoaded(dc, entity);
                if (ViewData.Exceptions.Count == 0)
                {
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")))
                        ViewData["closeaftersave"] = true;
                    var page = RequestHelper.QueryForm(Request, "returnaftersave");
                    // Despite the variable name, this is true only for URLs that IsSameSiteUrl
                    // accepts. Any other return address is ignored and the normal response
                    // follows.
                    bool isExternalUrl = IsSameSiteUrl(page);
                    if(!String.IsNullOrEmpty(page) && isExternalUrl )
                    {
                        ReturnAfterSave(RequestHelper.QueryForm(Request, "returnaftersave"));
                        return;
                    }
                   
                }
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {

                    RenderJson<TEntity>(entity);
                    return;
                }
                else
                {
                    RegisterFormScripts();
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab")))
                    {
                        var urlTab = RequestHelper.QueryForm(Request, "tab");
                        // The tab value is kept only when cleaning it changes nothing, so a value
                        // that would need cleaning is dropped rather than altered.
                        var safeTab = XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "tab"));
                        if (urlTab == safeTab)
                            ViewData["tab"] = RequestHelper.QueryForm(Request, "tab");
                    }

                    ViewData["entity"] = entity;
                    if (ViewData.Exceptions.Count != 0)
                    {
                        // Kept in session so the error action can show the same entity and
                        // messages after a redirect.
                        Session.SetObject("ErrorEntity", entity);
                        Session.SetObject("ErrorText", ViewData.Exceptions);
                    }
                    if (string.IsNullOrEmpty(TemplatePath))
                    {
                        TemplatePath = "~/views/" + Name + "/form.haml";
                    }
                    if (String.IsNullOrEmpty(LayoutPath))
                        LayoutPath = "~/views/layouts/page.haml";
                    // An entity with a nonzero Id leads to a redirect. A new record with no Id,
                    // for example after a failed insert, is shown directly instead.
                    if (entity != null && entity.Id != 0)
                        RedirectAfterSave(entity.Id);
                    else
                        RenderView();
                }
            }
        }

        public virtual void Error()
        {
            if (String.IsNullOrEmpty(TemplatePath))
                TemplatePath = "~/views/" + Name + "/form.haml";
            if (String.IsNullOrEmpty(LayoutPath))
                LayoutPath = "~/views/layouts/page.haml";
            using (var dc = new TDataContext())
            {
                // Depends on the session keys written by Save. Copying the stored values into a
                // new proxy and attaching it makes the context treat it as an existing, unchanged
                // record.
                var ent = Session.GetObject<TEntity>("ErrorEntity");
                var entity = dc.Set<TEntity>().CreateProxy();
                dc.Entry(entity).CurrentValues.SetValues(ent);
                ViewData.Exceptions = Session.GetObject<List<Exception>>("ErrorText");
                dc.Attach(entity);
                EntityLoaded(dc, entity);
                ViewData["entity"] = entity;
                RegisterFormScripts();
                RenderView();
            }
        }

        public virtual void RedirectAfterSave(int entityId)
        {
            // Clearing the error keys only on success leaves them for the error action when the
            // save failed.
            if (ViewData.Exceptions.Count == 0)
            {
                Session.Remove("ErrorEntity");
                Session.Remove("ErrorText");
                // A nonempty tab from the save request is carried into the view URL as a query
                // string, e.g. "view/5?tab=items".
                if (ViewData.Contains("tab")&&!String.IsNullOrEmpty(ViewData["tab"].ToString()))
                    RedirectToAction("view/" + entityId.ToString() + "?tab=" + ViewData["tab"]?.ToString());
                else
                    RedirectToAction("view", new string[] { entityId.ToString(CultureInfo.InvariantCulture) });
            }
            else
                RedirectToAction("error", null);
        }

        protected virtual void ReturnAfterSave()
        {
            // "TRUE" is a marker value that ReturnAfterSave(string) turns into a redirect to the
            // list.
            ReturnAfterSave("TRUE");
        }

        private bool IsSameSiteUrl(string page)
        {
            if (String.IsNullOrEmpty(page) || page.Any(Char.IsControl))
                return false;
            if (page.StartsWith("//") || page.StartsWith("/\\") || page.StartsWith("\\"))
                return false;
            if (page.StartsWith("/"))
                return true;
            if (!Uri.TryCreate(page, UriKind.RelativeOrAbsolute, out var uri))
                return false;
            if (!uri.IsAbsoluteUri)
                return true;
            return String.Equals(uri.Scheme, Context.Request.Scheme, StringComparison.OrdinalIgnoreCase)
                && String.Equals(uri.Authority, Context.Request.Host.Value, StringComparison.OrdinalIgnoreCase);
        }
        protected virtual void ReturnAfterSave(string page)
        {
            // The comparison ignores case, so "true" or "True" also go to the list. Any other
            // value is used directly as the redirect target.
            if (page.ToUpper() == "TRUE")
                RedirectToAction("List", null);
            else
                Response.Redirect(page);
        }


        public virtual void Delete()
        {
            using (var dc = new TDataContext())
            {
                try
                {
                    if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                        throw new ArgumentException("Идентификатор записи не передан");

                    int[] ids;
                    // A comma after the first character means a list, so "3,7" gives two ids. A
                    // leading comma, as in ",5", goes to TryParse and fails.
                    if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
                        ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                    else
                    {
                        ids = new int[1];
                        if (!Int32.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]))
                            throw new ArgumentException("Неправильный идентификатор");
                    }
                    List<TEntity> deleted = new List<TEntity>();
                    DbSet<TEntity> tEntities = dc.Set<TEntity>();
                    foreach (int entityId in ids)
                    {
                        // Ids with no matching row are skipped, so a missing record does not stop
                        // the others from being deleted.
                        var entity = tEntities.Where("Id = @0", entityId).FirstOrDefault();
                        if (entity != null)
                        {
                            deleted.Add(entity);
                            dc.Set<TEntity>().Remove(entity);
                        }
                    }
                    // The hook runs before submit, so any changes it makes go out in the same
                    // submit as the deletions.
                    EntityDeleted(dc, deleted);
                    dc.SubmitIfChanged();
                }
                catch (SqlException x)
                {
                    var ex = SqlExceptionHelper.WrapException(x);
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                        ViewData.Exceptions.Add(ex);
                }
                catch (DbUpdateException x)
                {
                    var ex = SqlExceptionHelper.WrapException(x);
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                        ViewData.Exceptions.Add(ex);
                }
                catch (Exception ex)
                {
                    if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                        ViewData.Exceptions.Add(ex);
                }
                // Error cases in the JSON path have already returned, so this echoes the requested
                // id string back only after a successful delete.
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    var ar = new AJAXResult();
                    ar.Id = RequestHelper.QueryForm(Request, "id");
                    RenderJson(ar);
                }
                else
                {
                    // The list shown after a delete links its sort headers and pages to the list.
                    ViewData["Action"] = "list";
                    // The list is shown after both success and failure, and any collected errors
                    // stay in ViewData.Exceptions for that view.
                    List();
                }
            }
        }
    }
}
