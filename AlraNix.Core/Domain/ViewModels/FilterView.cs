/*
 * Builds a display model of a saved filter: permitted users and roles, notification subscriptions
 * and an access summary. The constructor copies the filter, turns subscription periods into
 * localized text and fills the summary lines; GetSubscriptionsLinks and RightsStr then render that
 * state as HTML, encoding every text part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class FilterView
    {
        /// <summary>
        /// Access summary lines, filled only by the constructor.
        /// </summary>
        private readonly List<string> _rightsStr;
        public int Id { get; set; }
        public string Name { get; set; }
        public string Page { get; set; }
        public int UserId { get; set; }
        public bool IsDefault { get; set; }
        public bool IsPublic { get; set; }
        public Dictionary<int, string> Users { get; set; }
        public Dictionary<int, string> Roles { get; set; }
        public Dictionary<int, string> Subscriptions { get; set; }
        public string UsersStr { get; set; }
        public string RolesStr { get; set; }
        /// <summary>
        /// Each line is HTML-encoded, then the lines are joined with &lt;br/&gt; inside one span.
        /// </summary>
        public string RightsStr => string.Format("<span>{0}</span>", string.Join("<br/>", _rightsStr.Select(WebUtility.HtmlEncode)));

        /// <summary>
        /// Entries are separated by &lt;br/&gt;; the key-0 placeholder yields a link carrying only
        /// the filter Id and ends the loop.
        /// </summary>
        public string GetSubscriptionsLinks()
        {
            var sb = new StringBuilder();
            bool isFirst = true;
            foreach (var pair in Subscriptions)
            {
                if (!isFirst)
                    sb.Append("<br/>");
                isFirst = false;
                if (pair.Key == 0)
                {
                    sb.AppendFormat("<nobr><a href=\"#\" onclick=\"return showSubscriptions('{0}');\">{1}</a></nobr>", Id, WebUtility.HtmlEncode(pair.Value));
                    break;
                }
                else
                    sb.AppendFormat("<nobr><a href=\"#\" onclick=\"return showSubscriptions('{0}','{1}');\">{2}</a></nobr>", Id, pair.Key, WebUtility.HtmlEncode(pair.Value));
            }
            return sb.ToString();
        }

        public FilterView(Filter f)
        {
            // Maps each SubscribePeriod's numeric value to its localized name; a rule whose
            // PeriodId is not a defined value throws KeyNotFoundException below.
            var subscribePeriods = Enum.GetValues(typeof(SubscribePeriod)).Cast<SubscribePeriod>().ToDictionary(period => (int) period, period => ResourceHelper.GeneralResource($"Notificationrule.{period}"));
            Id = f.Id;
            Name = f.Name;
            Page = f.Page;
            IsDefault = f.IsDefault;
            IsPublic = f.IsPublic;
            // Each permission with a UserId needs its User loaded, and a repeated UserId makes
            // ToDictionary throw; Roles follow the same rule.
            Users = f.FilterPermissions.Where(fp => fp.UserId.HasValue).ToDictionary(x => x.UserId ?? 0, x => x.User.Name);
            Roles = f.FilterPermissions.Where(fp => fp.RoleId.HasValue).ToDictionary(x => x.RoleId ?? 0, x => x.Role.Name);
            // Ids joined by commas, e.g. users 3 and 7 give "3,7".
            UsersStr = string.Join(",", Users.Select(x => x.Key));
            RolesStr = string.Join(",", Roles.Select(x => x.Key));
            // Each text is "name: period" with the period lowercased, plus a bracketed note when
            // SendEmpty is set.
            Subscriptions = f.FilterNotificationRule.ToDictionary(s => s.Id, s => $"{s.User.Name}: {subscribePeriods[s.PeriodId].ToLower()}{(s.SendEmpty ? $" ({ResourceHelper.GeneralResource("Filter.SendWhenSampleEmpty")})" : string.Empty)}");
            if (!Subscriptions.Any())
            {
                // Key 0 marks the placeholder that GetSubscriptionsLinks renders without a rule
                // id.
                Subscriptions.Add(0, ResourceHelper.GeneralResource("Common.No"));
            }

            _rightsStr = new List<string>();
            // A public filter shows only the all-users line and skips the role and user lines.
            if (f.IsPublic)
            {
                _rightsStr.Add(ResourceHelper.GeneralResource("Company.All"));
                return;
            }
            if (Roles.Any() || Users.Any())
            {
                if (Roles.Any())
                {
                    _rightsStr.Add(ResourceHelper.GeneralResource("Filter.Roles") + ": " + string.Join(", ", Roles.Select(r => r.Value)));
                }
                if (Users.Any())
                {
                    _rightsStr.Add(ResourceHelper.GeneralResource("Filter.Users") + ": " + string.Join(", ", Users.Select(u => u.Value)));
                }
            }
            else
            {
                _rightsStr.Add(ResourceHelper.GeneralResource("Common.No"));
            }

        }
    }
}
