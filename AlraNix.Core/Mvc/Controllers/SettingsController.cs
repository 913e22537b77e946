/*
 * Backs the settings editor, where users with the editsettings role view, validate and save
 * settings and reorder them. Save loads or creates the entity, copies the posted form into it,
 * runs BeforeSubmit to validate and normalise the value, commits, then runs AfterSubmit to drop
 * cached settings and reload permissions. EntityLoaded fills the view data the form needs and runs
 * again after every Save. Cached settings live in the shared AppServicesHelper.Application store;
 * they are cleared both before and after the commit so later reads see the new values.
 */
using System;
using System.Collections.Generic;
using SqlException = System.Data.Common.DbException;
using System.Linq;
using System.Text.RegularExpressions;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Helpers;
using static AlraNix.Domain.Helpers.TaskHelper;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.Controllers;

[AllowedRole(new[] { "editsettings" })]
public class SettingsController : EntityListController<Settings, AlraNixDataContext>
{
    protected override void EntityLoaded(AlraNixDataContext dc, Settings entity)
    {
        // The settingsgrouptype field defaults to 1 when it is absent; a non-numeric value makes
        // Convert.ToInt32 throw.
        ViewData["settingsGroupType"] = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "settingsgrouptype")) ? Convert.ToInt32(RequestHelper.QueryForm(Request, "settingsgrouptype")) : 1;

        if (entity.Key == "TimeZone")
            ViewData["timezones"] = TimeZoneInfo.GetSystemTimeZones();

        // For check-list settings the key must contain "DefinitionRule". The part before it
        // selects the rule options whose EntityTypes include it, ignoring case. For example,
        // "ABCDefinitionRule" gives "ABC".
        if (entity.FieldTypeId == (int)AlraNix.Domain.Enums.SettingsType.ListCheckBox)
        {
            // Условие на парсинг свойства Value в сущности настроек
            var typerule = entity.Key.Substring(0, entity.Key.IndexOf("DefinitionRule", StringComparison.Ordinal));

            // Maps each option name to whether the stored value contains it, ignoring case. This
            // is a substring test, so "Ab" shows as checked whenever "Abc" is stored. Duplicate
            // option names make ToDictionary throw.
            ViewData["ListCheckBox"] =
                dc.RuleOptions.Where(opt => opt.EntityTypes.ToLower().Contains(typerule.ToLower()))
                    .ToDictionary(item => item.Name, item => entity.Value != null && entity.Value.ToLower().Contains(item.Name.ToLower()));
        }

        ViewData["extensions"] = dc.Extensions
                                                    .Where(e => e.System == false)
                                                    .ToArray();

        base.EntityLoaded(dc, entity);
    }

    // Runs before the commit and only for editable entities. Any exception thrown here aborts the
    // save and is reported by Save.
    protected override void BeforeSubmit(AlraNixDataContext dc, Settings settings)
    {
        if (settings.FieldTypeId == (int)AlraNix.Domain.Enums.SettingsType.ListCheckBox)
        {
            // The posted check-list value replaces the stored one completely. An empty selection
            // is rejected here rather than clearing the setting.
            if (RequestHelper.QueryForm(Request, "ListCheckBox") == null)
                throw new Exception(ResourceHelper.GeneralResource("Settings.ValueIsRequired"));

            settings.Value = RequestHelper.QueryForm(Request, "ListCheckBox");
        }

        if (settings.Key.ToLower() == "JSDefaultDeadline".ToLower())
        {
            // Prefixes today's date so that a bare time parses, then re-formats it. For example,
            // "9:05" is stored as "09:05". Parsing follows the current culture.
            if (DateTime.TryParse(DateTime.Now.ToShortDateString() + " " + settings.Value, out DateTime tmp))
            {
                settings.Value = $"{tmp:HH:mm}";
            }
            else
            {
                throw new Exception("Введите в формате HH:mm");
            }
        }

        if (settings.Key == "SystemPath")
        {
            // Makes the path use forward slashes with exactly one trailing slash. For example,
            // "C:\data\\" becomes "C:/data/".
            settings.Value = settings.Value.Replace('\\', '/').TrimEnd('/') + "/";
        }
        else if (settings.Key == SelfSystemNumberTemplateChecker.SettingKey)
        {
            // Spaces are removed and null becomes empty. An empty template is tested as "#".
            settings.Value = settings.Value?.Replace(" ", "") ?? string.Empty;
            var sysNumberIsEmpty = string.IsNullOrEmpty(settings.Value);
            var externalChecker = new ExternalSystemNumberTemplateChecker(dc);
            // Builds the external checker from the stored configuration and runs it on two sample
            // numbers made from the new template. If either check returns a non-empty string, the
            // save is rejected.
            var errorIfExternalValid = externalChecker.Check((sysNumberIsEmpty ? "#" : settings.Value) + "12345");
            var errorIfExternalWithCodeValid = externalChecker.Check((sysNumberIsEmpty ? "#" : settings.Value) + "servicecode-12345");

            if (!string.IsNullOrEmpty(errorIfExternalValid) || !string.IsNullOrEmpty(errorIfExternalWithCodeValid))
            {
                throw new Exception(string.Format(ResourceHelper.GeneralResource("Settings.SelfAndExternalTemplateNumberIsNotDiff"), settings.Value));
            }
        }
        else if (settings.Key == ExternalSystemNumberTemplateChecker.SettingKey)
        {
            // This is the mirror case. The checker is built from the new external value, and the
            // samples come from the self template currently stored in the database.
            var sysNumberTemplate = dc.Settings.FirstOrDefault(p => p.Key == SelfSystemNumberTemplateChecker.SettingKey)?.Value ?? string.Empty;
            var sysNumberIsEmpty = string.IsNullOrEmpty(sysNumberTemplate);
            var externalChecker = new ExternalSystemNumberTemplateChecker(settings.Value);
            var errorIfSelfValid = externalChecker.Check((sysNumberIsEmpty ? "#" : sysNumberTemplate) + "12345");
            var errorIfSelfWithCodeValid = externalChecker.Check((sysNumberIsEmpty ? "#" : sysNumberTemplate) + "servicecode-12345");

            if (!string.IsNullOrEmpty(errorIfSelfValid) || !string.IsNullOrEmpty(errorIfSelfWithCodeValid))
            {
                throw new Exception(string.Format(ResourceHelper.GeneralResource("Settings.SelfAndExternalTemplateNumberIsNotDiff"), sysNumberTemplate));
            }
        }
        else if (settings.Key == "phoneregexp")
        {
            // Blank or whitespace-only input is stored as an empty string.
            if (!string.IsNullOrWhiteSpace(settings.Value))
            {
                try
                {
                    settings.Value = settings.Value.Trim();

                    // Anchors the pattern at both ends so it must match the whole input. For
                    // example, "\d+" becomes "\d+$" and then "^\d+$".
                    if (!settings.Value.Trim().EndsWith("$"))
                    {
                        settings.Value = settings.Value.Trim() + "$";
                    }

                    if (!settings.Value.Trim().StartsWith("^"))
                    {
                        settings.Value = "^" + settings.Value.Trim();
                    }

                    // Compiling and running one match makes an invalid pattern fail here. Every
                    // error is then replaced by one generic message.
                    var r = new Regex(settings.Value, RegexOptions.IgnoreCase);
                    r.IsMatch("просто текст для проверки корректного регулярного выражения");
                }
                catch
                {
                    throw new Exception("Ошибка в регулярном выражении!");
                }
            }
            else
                settings.Value = "";
        }

        // Drops the cached settings for the current database and the configuration cache, so the
        // next read reloads them.
        AppServicesHelper.Application.TryRemove("dbsettings" + AppServicesHelper.GetDbNameFromXHeader(), out _);
        AppServicesHelper.Application.TryRemove("configsettings", out _);

        settings.Changed = DateTime.Now;
        settings.EditorId = Identity.Id;
    }



    // Runs after a successful commit. Removing the cache entry again discards anything refilled
    // between BeforeSubmit and the commit. ReadSettings then re-reads the settings from this
    // context.
    protected override void AfterSubmit(AlraNixDataContext dc, Settings settings)
    {
        base.AfterSubmit(dc, settings);
        AppServicesHelper.Application.TryRemove("dbsettings" + AppServicesHelper.GetDbNameFromXHeader(), out _);
        ReinitUserPermission.ReadSettings(dc);
    }

    // Overrides the base save. Every outcome either renders JSON, redirects or renders the form
    // view.
    public override void Save()
    {


        using (var dc = new AlraNixDataContext())
        {
            var id = 0;

            Settings entity = null;
            try
            {
                // Check id validity
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) && !int.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
                    throw new Exception("Неправильный идентификатор");

                var isDisable = false;

                if (id > 0)
                {
                    entity = dc.Settings.Where(x => x.Id == id).FirstOrDefault();

                    BeforeEntityInitialized(dc, entity);

                    isDisable = entity.IsDisable;

                    // Disabled settings keep their stored values: the form is not copied in and
                    // BeforeSubmit is skipped.
                    if (!isDisable)
                        RequestHelper.InitializeFromRequest(Request, entity);
                }
                else
                {
                    entity = new Settings();
                    BeforeEntityInitialized(dc, entity);
                    RequestHelper.InitializeFromRequest(Request, entity);
                    dc.Settings.Add(entity);

                    NewEntity = true;
                }

                if (!isDisable)
                    BeforeSubmit(dc, entity);

                // Value is never stored as null.
                if (entity.Value == null)
                    entity.Value = "";

                // The commit only happens when the change set holds pending inserts, updates or
                // deletes.
                var changeSet = dc.GetChangeSet();
                if ((changeSet.Updates.Count > 0) || (changeSet.Inserts.Count > 0) || (changeSet.Deletes.Count > 0))
                {
                    dc.SubmitChanges();
                }

                AfterSubmit(dc, entity);

                dc.ClearCacheSettings();

                // Records the saved id in the session under this controller's name. It stays 0 for
                // a newly created entity.
                Session.SetInt32(Name + "_changed", id);

                ViewData["postback"] = true;
            }
            catch (AlraNixWebException)
            {
                throw;
            }
            catch (SqlException e)
            {
                var wrappedException = SqlExceptionHelper.WrapException(e);
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    RenderJson(new AJAXResult(wrappedException));
                    return;
                }

                ViewData.Exceptions.Add(wrappedException);
            }
            catch (DbUpdateException e)
            {
                var wrappedException = SqlExceptionHelper.WrapException(e);
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    RenderJson(new AJAXResult(wrappedException));
                    return;
                }

                ViewData.Exceptions.Add(wrappedException);
            }
            catch (Exception e)
            {
                // With the json flag, errors go back as an AJAXResult at once. Otherwise they are
                // collected for the form.
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    RenderJson(new AJAXResult(e));
                    return;
                }

                ViewData.Exceptions.Add(e);
            }

            // Rebuilds the form's view data whether or not the save succeeded.
            if (entity != null)
                EntityLoaded(dc, entity);
            if (ViewData.Exceptions.Count == 0)
            {
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")))
                    ViewData["closeaftersave"] = true;
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "returnaftersave")))
                {
                    ReturnAfterSave(RequestHelper.QueryForm(Request, "returnaftersave"));
                    return;
                }
            }

            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
            {
                RenderJson(entity);
                return;
            }

            RegisterFormScripts();

            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab")))
                ViewData["tab"] = RequestHelper.QueryForm(Request, "tab");

            ViewData["entity"] = entity;
            if (ViewData.Exceptions.Count != 0)
            {
                // Keeps the failed entity and its errors in the session.
                Session.SetObject("ErrorEntity", entity);
                Session.SetObject("ErrorText", ViewData.Exceptions);
            }
            if (string.IsNullOrEmpty(TemplatePath))
                TemplatePath = "~/views/" + Name + "/form.haml";

            if (string.IsNullOrEmpty(LayoutPath))
                LayoutPath = "~/views/layouts/page.haml";

            // Any entity with a database id redirects, even after errors. Only entities without an
            // id fall through to rendering the form.
            if (!ReferenceEquals(entity, null) && entity.Id != 0)
            {
                RedirectAfterSave(entity.Id);
                return;
            }

            RenderView();
        }
    }

    public override void List()
    {
        RegisterScript("jquery-ui.min.js", "settings/list.js");

        RegisterStylesheet("settings/settings.css");

        // The default group is 1, as in EntityLoaded. This feeds the list view under the key
        // settingsType.
        ViewData["settingsType"] = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "settingsgrouptype")) ? Convert.ToInt32(RequestHelper.QueryForm(Request, "settingsgrouptype")) : 1;

        using (var dc = new AlraNixDataContext())
        {
            ViewData["extensions"] = dc.Extensions
                                                    .Where(e => e.System == false)
                                                    .ToArray();
        }

        base.List();
    }

    public override void View(string entityid)
    {
        // The raw string is passed through unconverted and may be null.
        ViewData["settingsGroupType"] = RequestHelper.QueryForm(Request, "settingsgrouptype");
        base.View(entityid);
    }

    // Gives the posted ids SortOrder values 1, 2, 3 and so on, in posted order. Ids with no
    // matching setting are skipped without using up a number: for example, ids 7, 99 and 3 with 99
    // missing give 7→1 and 3→2.
    public void SaveOrder()
    {
        var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
        var i = 1;

        try
        {
            using (var dc = new AlraNixDataContext())
            {
                // This is a lazy query, so each id is looked up separately while the loop runs.
                var settingsList = ids.Select(id => dc.Settings.SingleOrDefault(s => s.Id == id))
                                            .Where(settings => settings != null);

                foreach (var settings in settingsList)
                {
                    settings.SortOrder = i;
                    i++;
                }

                dc.SubmitChanges();
            }
        }
        catch (Exception e)
        {
            RenderJson(new AJAXResult(e));
            return;
        }

        RenderJson(new AJAXResult());
    }

    public void SelectSettingsGroupType()
    {
        LayoutPath = "~/views/layouts/page.haml";
        TemplatePath = "~/views/settings/selectsettings.haml";

        RegisterStylesheet("settings/settings.css");

        RenderView();
    }
}
