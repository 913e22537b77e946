/*
 * Serves the event log as a filterable table. Each row is projected into a display element with
 * its date shifted to the user's time zone, and its name and description come from the Russian or
 * English columns depending on the current language. Filter conditions on type, localized name and
 * date are rebuilt per request. Single entries open in an error details view without a layout, and
 * List, Excel and ErrorDetails require the vieweventlog role.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Specialized;
using System.Collections.Generic;

using AlraNix.Common;
using AlraNix.Common.Filter;

using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;

using AlraNix.Helpers;

using AlraNix.Security;

using AlraNix.Web.Infrastructure.Controller;

using AlraNix.Common.Helpers;

using AlraNix.Mvc.ViewHelpers;

using JetBrains.Annotations;

using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.Controllers
{

	/// <summary>
	/// Контроллер управления журналом событий
	/// </summary>
	[AlraNix.Security.Security]
	public class EventLogController : Web.Infrastructure.Controller.TableController<AlraNixDataContext, EventLog>
	{
		#region Properties

		/// <summary>
		/// Reads the table mode from the stored table state and falls back to "table" when none is
		/// stored.
		/// </summary>
		protected string Mode
		{
			get { return State["tb_mode"] ?? "table"; }
			set { State["tb_mode"] = value; }
		}

		#endregion

		#region Overrides of TableController<AlraNixDataContext,EventLog>

		protected override IQueryable ConvertQueryToResult([NotNull] AlraNixDataContext dc,
			[NotNull] IQueryable<EventLog> query)
		{
			// The projection is materialized with ToList and wrapped again as IQueryable, so
			// callers get an in-memory list of EventLogElement rows.
			return query.Select(t => new EventLogElement
			{
				Id = t.Id,
				Date =
					string.Format("{0} {1}",
						t.Date.ConvertToTimeZone(Identity.TimeZoneId).ToShortDateString(),
						t.Date.ConvertToTimeZone(Identity.TimeZoneId).ToLongTimeString()),
				Description = Language.ToUpper() == "RU" ? t.Description_RU : t.Description_EN,
				Name = Language.ToUpper() == "RU" ? t.Name_RU : t.Name_EN,
				Type = t.TypeName
			}).ToList().AsQueryable();
		}

		protected override void CreateFilterConditions([NotNull] AlraNixDataContext dc, bool render)
		{
			// Maps each EventLogType's integer value, written in invariant culture (3 becomes
			// "3"), to the resource text keyed "EventLog." plus the member name, for the type
			// select filter.
			var eventLogTypes =
				 Enum.GetValues(typeof(EventLogType)).Cast<EventLogType>().ToDictionary(x => ((int)x).ToString(System.Globalization.CultureInfo.InvariantCulture), x => ResourceHelper.GeneralResource(string.Format("EventLog.{0}", x)));

			// Every call replaces any previous filter with a new one.
			Filter = new Filter<EventLog>();
			Filter.Conditions.Add(new SelectFilterCondition<EventLog>(nameof(EventLog.TypeId), ResourceHelper.GeneralResource("EventLog.Type"), eventLogTypes));
			Filter.Conditions.Add(Language.ToUpper() == "RU" ? new StringFilterCondition<EventLog>(nameof(EventLog.Name_RU), ResourceHelper.GeneralResource("EventLog.Name")) : new StringFilterCondition<EventLog>(nameof(EventLog.Name_EN), ResourceHelper.GeneralResource("EventLog.Name")));
			Filter.Conditions.Add(new DateFilterCondition<EventLog>(nameof(EventLog.Date), ResourceHelper.GeneralResource("EventLog.Date"), Identity.GetTimeZoneInfo()));
		}

		public override void RegisterTableScripts()
		{
			RegisterScript("eventlog/list.js");
			RegisterStylesheet("eventlog/list.css");

			base.RegisterTableScripts();
		}

		protected override NameValueCollection FormatRow(object entity)
		{
			// The base formatting runs first, then the helper adds links to the cells using the
			// visible columns and view data.
			return TableRowFormatHelper.AddLinksToCell(base.FormatRow(entity), VisibleColumns, ViewData);
		}
		#endregion

		#region Actions

		[AllowedRole("vieweventlog")]
		public override void Excel()
		{
			base.Excel();
		}
		[AllowedRole("vieweventlog")]
		public void ErrorDetails([NotNull] string errorid)
		{
			using (var dc = new AlraNixDataContext())
			{
				var eventLog = GetEntity(dc, errorid);

				ViewData["eventlog"] = eventLog;

				TemplatePath = "~/views/eventlog/errordetails.haml";
				LayoutPath = "none";
				RenderView();
			}
		}
		#endregion

		#region Overrides of EntityTableController<AlraNixDataContext,EventLog>
		[AllowedRole("vieweventlog")]
		public override void List()
		{
			base.List();
		}
		protected override void EntityLoaded([NotNull] AlraNixDataContext dc, EventLog entity)
		{
			ViewData["TimeZoneId"] = Identity.TimeZoneId;

			base.EntityLoaded(dc, entity);
		}

		#endregion
	}
}
