/*
 * Serves a notification list to users with the editsettings role, letting them search by task
 * number or by the base text search. Search picks which filter applies to the notification query,
 * and ConvertQueryToResult turns the filtered rows into display rows with the task name,
 * HTML-escaped recipient and localized yes/no and message-type labels. Rows are loaded with ToList
 * before AsQueryable, so any later query operators run in memory.
 */
using System.Linq;
using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class NotificationTableController : TableController<AlraNixDataContext, Notification>
    {
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Notification> query)
        {
            // A missing task gives an empty TaskName, and "Bob<b@x>" becomes "Bob &lt;b@x&gt;".
            return query
                .Select(n => new
                {
                    n.Id,
                    n.TaskId,
                    TaskName = dc.Tasks.Any(x => x.Id == n.TaskId) ? dc.Tasks.First(x => x.Id == n.TaskId).Name : "",                    
                    n.InsertDate,
                    Recipient = n.Recipient.Replace("<", " &lt;").Replace(">", "&gt;"),
                    IsSent = n.IsSent == true ? ResourceHelper.GeneralResource("Common.Yes") : ResourceHelper.GeneralResource("Common.No"),
                    n.Subject,
                    n.SentDate,
                    MsgType = n.IsSms ? ResourceHelper.GeneralResource("Sms._Sms") : ResourceHelper.GeneralResource("Ad.UserEmail")
                })
                .ToList()
                .AsQueryable();
        }

        protected override IQueryable<Notification> Search(IQueryable<Notification> query, Microsoft.EntityFrameworkCore.DbContext dc)
        {
            var searchtext = State["tb_search"];
            if (string.IsNullOrEmpty(searchtext))
            {
                return query;
            }

            // A number found in the text replaces the base text search entirely.
            int? taskId = GetTaskIdFromSearch(searchtext);

            if (taskId != null)
            {
                query = query.Where(n => n.TaskId == taskId);
            }
            else
            {
                query = base.Search(query, dc);
            }

            return query;
        }

        /// <summary>
        /// "42" gives 42 directly, and "see #42" or "№42" gives 42 from the first marker. A value
        /// too large for int gives null.
        /// </summary>
        private int? GetTaskIdFromSearch(string searchtext)
        {
            if (string.IsNullOrEmpty(searchtext)) return null;

            if (!int.TryParse(searchtext, out int TaskId))
            {
                Regex tagRegex = new Regex(@"[#№][\d]+");
                Match m = tagRegex.Match(searchtext);
                if (!m.Success || !int.TryParse(m.Value.Replace("#", "").Replace("№", ""), out TaskId))
                {
                    return null;
                }
            }

            return TaskId;
        }

        public override void RegisterTableScripts()
        {
            RegisterStylesheet("eventlog/list.css");

            RegisterScript("notificationtable/list.js");

            base.RegisterTableScripts();
        }

        [AllowedRole("editsettings")]
        public override void List()
        {
            base.List();
        }
    }
}
