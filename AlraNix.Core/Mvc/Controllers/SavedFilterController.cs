/*
 * Handles the saved-filter actions: renaming, toggling the default flag, making a filter common,
 * notification subscriptions, access-right editing, listing, deletion and the task-filter edit
 * popup. Most actions read their inputs through RequestHelper.QueryForm, open their own
 * AlraNixDataContext, change or query entities and call SubmitChanges before rendering JSON or a
 * view. A filter with a UserId belongs to that user, while a filter with no UserId is common and
 * can be changed only by callers in the "editfilters" role. The only state kept between calls on
 * one instance is the cached identity and the two service fields at the end.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace AlraNix.Mvc.Controllers
{
	[Security]
	public class SavedFilterController : TableController<AlraNixDataContext, FilterNotificationRule> {

        /// <summary>
        /// Lazily filled cache for the current identity, read through the User property.
        /// </summary>
        private IAlraNixIdentity _user;

        protected IAlraNixIdentity User {
            // Casts Principal to IPrincipal and takes its Identity as IAlraNixIdentity; a null
            // result is not cached, so the cast is repeated on the next access.
            get { return _user ?? (_user = (this.Principal as System.Security.Principal.IPrincipal).Identity as IAlraNixIdentity); }
        }

        public void Rename()
        {
            // int.Parse throws when "id" is missing or not numeric, so no lookup happens for bad
            // input.
            int mId       = int.Parse(RequestHelper.QueryForm(Request, "id"));
            string mValue = RequestHelper.QueryForm(Request, "name");
            using( var dc = new AlraNixDataContext() )
            {
                // First throws when no filter has this id.
                var mFilter = dc.Filter.First(f => f.Id == mId);
                // Passes for the owner, or for a common filter when the caller has "editfilters".
                // Example: a filter with UserId 5 and caller Id 7 gives 5 != 7 and HasValue true,
                // so 403. A filter with UserId null and caller 7 depends on the role alone.
                if( mFilter.UserId != User.Id && (mFilter.UserId.HasValue || !Principal.IsInRole("editfilters")) )
                {
                    throw new AlraNixWebException(403);
                }
                // Only common filters also keep NameXml; the new name and the current NameXml go
                // through SetCurrentLanguageText, and its result is stored before the plain Name
                // is set.
                if( !mFilter.UserId.HasValue )
                {
                    mFilter.NameXml = mValue.SetCurrentLanguageText(mFilter.NameXml);
                }
                mFilter.Name = mValue;
                dc.SubmitChanges();
            }
        }

        public void SetDefault()
        {
            int mId = int.Parse(RequestHelper.QueryForm(Request, "id"));
            using( var dc = new AlraNixDataContext() )
            {
                var mFilter = dc.Filter.First(f => f.Id == mId);
                if( mFilter.UserId != User.Id && (mFilter.UserId.HasValue || !Principal.IsInRole("editfilters")) )
                {
                    throw new AlraNixWebException(403);
                }
                // Flips the flag, so two calls restore the old value; other filters' IsDefault is
                // not touched here.
                mFilter.IsDefault = !mFilter.IsDefault;
                dc.SubmitChanges();
            }
        }

        [AllowedRole(new[] {"editfilters"})]
        public void SetCommon()
        {
            try
            {
                int mId = int.Parse(RequestHelper.QueryForm(Request, "id"));
                using( var dc = new AlraNixDataContext() )
                {
                    var mFilter = dc.Filter.First(f => f.Id == mId);
                    // Copies the current Name into NameXml before the owner is cleared, matching
                    // how Rename keeps NameXml for filters without a UserId.
                    mFilter.NameXml = mFilter.Name.SetCurrentLanguageText(mFilter.NameXml);
                    mFilter.User = null;
                    mFilter.UserId = null;
                    mFilter.IsPublic = true;
                    dc.SubmitChanges();
                }
            }
            catch( Exception mEx )
            {
                // On failure the client gets a JSON result with IsOK false and the message, and
                // the exception is still rethrown; the success JSON below is written only when
                // nothing was thrown.
                RenderJson(new AJAXResult { IsOK = false, Description = mEx.Message }); 
                throw;
            }
            RenderJson(new AJAXResult { IsOK = true });
        }

        public void Subscribe()
        {
            // Mode "1" shows an existing notification rule, whose id is in "id"; mode "2" prepares
            // a new subscription for the filter in "id". Any other mode renders the template
            // without ViewData.
            var mMode = RequestHelper.QueryForm(Request, "mode");
            // Convert.ToInt32 returns 0 for a missing (null) value instead of throwing.
            int mId   = Convert.ToInt32(RequestHelper.QueryForm(Request, "id"));
            TemplatePath                              = "~/views/savedfilter/_subscribe.haml";
            LayoutPath                                = "none";
            // Maps each SubscribePeriod value's integer to the resource text under
            // "Notificationrule.<member name>", giving the view its period choices.
            Dictionary<int, string> mPeriods = Enum.GetValues(typeof(SubscribePeriod)).Cast<SubscribePeriod>().ToDictionary(
                    period => ( int )period, 
                    period => ResourceHelper.GeneralResource(string.Format("Notificationrule.{0}", period)));
            switch( mMode )
            {
                case "1":  
                    using( var dc = new AlraNixDataContext() )
                    {
                        var mSubscribe = dc.FilterNotificationRule.FirstOrDefault(s => s.Id == mId);
                        ViewData["Create"] = false;
                        // When no rule has this id, only Create and Periods reach the view.
                        if(mSubscribe != null)
                        {
                            // The resource key ends with the period id, e.g. PeriodId 2 reads
                            // "Notificationrule.SubscribeDescription2".
                            ViewData["Description"]   = ResourceHelper.GeneralResource(string.Format("Notificationrule.SubscribeDescription{0}", mSubscribe.PeriodId));
                            ViewData["Filter"]        = dc.Filter.FirstOrDefault(f => f.Id == mSubscribe.FilterId);
                            ViewData["PeriodId"]      = mSubscribe.PeriodId;
                            ViewData["SendEmpty"]     = mSubscribe.SendEmpty;
                            ViewData["User"]          = mSubscribe.User;
                          
                        }
                        ViewData["Periods"]        = mPeriods;
                    }
                    break;
                case "2":
                    ViewData["Create"] = true;
                    // A new subscription starts with the description for period 1.
                    ViewData["Description"]      = ResourceHelper.GeneralResource("Notificationrule.SubscribeDescription1");
                    using( var dc = new AlraNixDataContext() ) {
                        ViewData["Filter"]        = dc.Filter.FirstOrDefault(f => f.Id == mId);
                        ViewData["Periods"]	      = mPeriods;
                        // The current user is offered as the recipient of a new subscription.
                        ViewData["User"]          = User;
                    }
                    break;
                }
            RenderView();
        }

        public void SaveSubscription()
        {
            using( var dc = new AlraNixDataContext() )
            {
                FilterNotificationRule mNotificationRule = new FilterNotificationRule();
                RequestHelper.InitializeFromRequest(Request, mNotificationRule);
                // Keyed on filter, user and period together: a matching rule only gets SendEmpty
                // updated, while the same filter with a different period inserts a separate rule.
                var mSubscribeOfSameRecipientRule = dc.FilterNotificationRule
                    .FirstOrDefault(nr => nr.FilterId == mNotificationRule.FilterId
                        && nr.UserId == mNotificationRule.UserId
                        && nr.PeriodId == mNotificationRule.PeriodId);
                if(mSubscribeOfSameRecipientRule != null)
                {
                    mSubscribeOfSameRecipientRule.SendEmpty = mNotificationRule.SendEmpty;
                }
                else
                {
                    dc.FilterNotificationRule.Add(mNotificationRule);
                }
                dc.SubmitChanges();
            }
        }

        public void EditAccessRights()
        {
            using( var dc = new AlraNixDataContext() ) {
               int mFilterId = 0;
               // TryParse leaves 0 when "id" is not a number.
               int.TryParse(RequestHelper.QueryForm(Request, "id"), out mFilterId);
               // Only common filters match, so the id of a personal filter or an unparsed id makes
               // First throw.
               ViewData["Filter"]             = new FilterView(dc.Filter.First(f => !f.UserId.HasValue && f.Id == mFilterId));      
            }
            TemplatePath = "~/views/savedfilter/edit.haml";
            LayoutPath = "none";
            RenderView();
        }

        [AllowedRole(new[] {"editfilters"})]
        public override void Save()
        {
            try
            {
                using(var dc = new AlraNixDataContext())
                {
                    int mId;
                    // An invalid id throws a localized ArgumentException, which the catch below
                    // renders and rethrows.
                    if(!int.TryParse(RequestHelper.QueryForm(Request, "id"), out mId))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Task.InvalidIdentifier"));
                    }
                    var mFilter = dc.Filter.Single(f => f.Id == mId);
                    // Stored as true only when "ispublic" parses as true; a missing or unparsable
                    // value gives false.
                    mFilter.IsPublic = bool.TryParse(RequestHelper.QueryForm(Request, "ispublic"), out bool mIsPublic) && mIsPublic;

                    // Zero ids are dropped; the filter stays deferred and is re-evaluated each
                    // time it is enumerated below.
                    var mListRoleId = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "roles")).Where(x => x != 0);
#region FILTER PERMISSION ROLE UPDATE

                    // Role permissions whose RoleId is not in the submitted list are removed.
                    // ToList snapshots them first because the loop changes the collection, and
                    // each is also removed from the context set so the row itself is deleted.
                    foreach( FilterPermission mDeletePermission in mFilter.FilterPermissions.Where(
                        p => p.RoleId != null  && mListRoleId.All(r => r != p.RoleId)).ToList() )
                    {
                        mFilter.FilterPermissions.Remove(mDeletePermission);
                        dc.FilterPermissions.Remove(mDeletePermission);
                    }
                    // Adds one permission for each submitted role not already present; user
                    // permissions have a null RoleId and so never block a role. Example: existing
                    // roles {1,2} with "roles" = "2,3" removes 1, keeps 2 and adds 3. An empty
                    // list removes every role permission.
                    mFilter.FilterPermissions.AddRange(mListRoleId.Where(
                        r => mFilter.FilterPermissions.All(fp => fp.RoleId != r)).Select(
                        r => new FilterPermission { RoleId = r }));
#endregion
                    // Users go through the same remove-then-add pass as roles, working only on
                    // permissions with a UserId.
                    var mListUserId = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "users")).Where(x => x != 0);
#region FILTER PERMISSION USER UPDATE

                    foreach( FilterPermission mDeletePermission in mFilter.FilterPermissions.Where(
                        p => p.UserId != null && mListUserId.All(u => u != p.UserId)).ToList() )
                    {
                        mFilter.FilterPermissions.Remove(mDeletePermission);
                        dc.FilterPermissions.Remove(mDeletePermission);
                    }
					mFilter.FilterPermissions.AddRange(mListUserId.Where(
                        u => mFilter.FilterPermissions.All(fp => fp.UserId != u)).Select(
                        u => new FilterPermission { UserId = u }));
#endregion
                    dc.SubmitChanges();
                }
            }
            catch( Exception mException )
            {
                // Only the message text is rendered before rethrowing; success renders the string
                // "OK".
                RenderJson(mException.Message);
                throw;
            }
            RenderJson("OK");
        }

        [AllowedRole(new[] {"editfilters"})]
        public void FiltersList()
        {
            using( var dc = new AlraNixDataContext() ) {
                // Only common filters are listed.
                var mFilters	                = dc.Filter.Where(f => !f.UserId.HasValue);
                // An empty value or "-1" means no restriction by page.
                if(!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "controller")) && RequestHelper.QueryForm(Request, "controller") != "-1")
                {
                    mFilters	= mFilters.Where(f => f.Page == RequestHelper.QueryForm(this.Request, "controller"));
                }
                if(!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "companytypeid")) && RequestHelper.QueryForm(Request, "companytypeid") != "-1")
                {
                    // Matches by substring, e.g. companytypeid 3 selects filters whose Action
                    // contains "companytype=3".
                    mFilters	= mFilters.Where(f => f.Action.Contains(string.Format("companytype={0}", RequestHelper.QueryForm(this.Request, "companytypeid"))));
                }
                // Defaults to "-1" so the view shows the unrestricted choice.
                ViewData["controller"]		    = RequestHelper.QueryForm(Request, "controller") ?? "-1";
                ViewData["companytypeid"]       = RequestHelper.QueryForm(Request, "companytypeid") ?? "-1";
                // ToList runs the query first, so the sort by Name and the FilterView wrapping
                // happen in memory.
                ViewData["filters"]	            = mFilters.ToList().OrderBy(f => f.Name).Select(f => new FilterView(f)).ToList();
            }
            RegisterTableScripts();
            RegisterTableStylesheet();
            RegisterScript("savedfilter/savedfilter.js");
            TemplatePath = "~/views/savedfilter/filterslist.haml";
            LayoutPath   = "~/views/layouts/popup.haml";
            RenderView();
        }

        public void DeleteSavedStates()
        {
            using( var dc = new AlraNixDataContext() )
            {
                int[] mIds;
                // A comma after the first character marks a list of ids; otherwise a single id
                // must parse.
                if( RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0 )
                {
                    mIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                }
                else
                {
                    mIds = new int[1];
                    if(!int.TryParse(RequestHelper.QueryForm(Request, "id"), out mIds[0]))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Task.InvalidIdentifier"));
                    }
                }
                bool mCanEditCommon = Principal.IsInRole("editfilters");
                // Keeps only the caller's own filters, plus common ones for "editfilters"; other
                // requested ids are skipped without error. The query is deferred and used by both
                // removals below.
                var mDeletedFilters = dc.Filter.Where(f => mIds.Contains(f.Id) && (f.UserId == User.Id || (!f.UserId.HasValue && mCanEditCommon)));
                // Notification rules of the doomed filters are removed in the same SubmitChanges
                // as the filters themselves.
                dc.FilterNotificationRule.RemoveRange(dc.FilterNotificationRule.Where(r => mDeletedFilters.Any(f => f.Id == r.FilterId)));
                dc.Filter.RemoveRange(mDeletedFilters);
                dc.SubmitChanges();
                if(!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    // Echoes the raw "id" string back so the client can find the removed rows.
                    AJAXResult mResult = new AJAXResult {Id = RequestHelper.QueryForm(Request, "id")};
                    RenderJson(mResult);
                }
            }
        }

        public void EditTaskFilter()
        {
            int mStateId = 0;
            string mStateIdStr = RequestHelper.QueryForm(Request, "stateid");
            // Unparsable ids stay 0; a stateid of 0 or an unknown one gives a null entity and an
            // empty serialized state.
            int.TryParse(mStateIdStr, out mStateId);
            int mServiceId = 0;
            string mServiceIdString = RequestHelper.QueryForm(Request, "serviceid");
            int.TryParse(mServiceIdString, out mServiceId);
            Common.Filter.Filter<Task> mFilter = null;
            using (var dc = new AlraNixDataContext()) {
                var mFilterEntity = filterService.GetFilterEntity(dc, mStateId);
                string mSerializedFilter = mFilterEntity?.SerializeFilter ?? string.Empty;
                // With a serviceid above 0 only that service's task types are loaded; otherwise
                // all task types are.
                var mTaskTypes = (from t in mServiceId > 0
                    ? dc.ServiceTaskTypes.Where(stt => stt.ServiceId == mServiceId).Select(x => x.TaskType)
                    : dc.TaskTypes.AsQueryable()
                    select new TaskTypeView {
                        Id = t.Id,
                        NameXml = t.NameXml,
                        TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView {
                            Id = ttf.Id,
                            FieldType = (FieldType) ttf.FieldTypeId,
                            NameXml = ttf.NameXml,
                            ShowAdditionalFields = ttf.ShowAdditionalFields
                        })
                    }).ToList();
                // Null when serviceid is 0 or unknown; it is passed to GetTaskFilter as it is.
                var mService = dc.Services.FirstOrDefault(s => s.Id == mServiceId);
                mFilter = taskListService.GetTaskFilter(dc, mService, mTaskTypes, Principal, true);
                // The saved state is turned into name/value pairs and applied through Init, so the
                // popup opens with the saved values.
                NameValueCollection mUnserializedFilter = StateHelper.DeserializeState(mSerializedFilter);
                mFilter.Init(mUnserializedFilter);
                ViewData["FilterName"] = filterService.GetFilterName(dc, mStateId);
                ViewData["Filter"] = mFilter;
                ViewData["EditFilterId"] = mStateId;
                // A missing entity counts as common, so saving it needs the role.
                var mIsCommonFilter = mFilterEntity == null || !mFilterEntity.UserId.HasValue;
                // Saving from the popup needs the caller's own filter, or "editfilters" for a
                // common one, and also CanSaveFromPopup for the current table state's controller
                // and action.
                ViewData["CanSaveFromPopup"] = (!mIsCommonFilter || (mIsCommonFilter && (this.Principal as System.Security.Principal.IPrincipal).IsInRole("editfilters")))
                                                && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
                // Passed as the text "True" or "False".
                ViewData["IsCommonFilter"] = mIsCommonFilter.ToString();
                // A template path set earlier is kept; FilterTemplatePath is only the fallback.
                if(string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }
                LayoutPath = "none";
                RenderView();
            }
        }

        /// <summary>
        /// Both services are created with each controller instance, not shared across requests.
        /// </summary>
        private readonly ITaskFilterService filterService = new TaskFilterService();
        private readonly ITaskListService taskListService = new TaskService(new SettingsService(), new TaskFileService(), new TaskAutoAssignService(), AppServicesHelper.Services.GetService<IMapper>());
    }
}
