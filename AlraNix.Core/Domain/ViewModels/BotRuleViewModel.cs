/*
 * Carries a bot rule between storage and views: scalar ids and weight, per-language name columns,
 * and the linked categories, companies, tags, users and bot accounts. The *Name properties hold no
 * state of their own. Each read passes the matching *Xml string to
 * LINQHelper.GetCurrentLanguageText. The comma-joined properties flatten the linked lists for
 * display. BotRuleSubmitModel adds the id arrays and keeps every display member of its base.
 */
using System.Collections.Generic;
using System.Linq;

using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class BotRuleViewModel : IBotRule, IEntity
    {
        public int Id { get; set; }
        public int Weight { get; set; }
        public int ServiceId { get; set; }
        public int? TaskTypeId { get; set; }
        public int StatusId { get; set; }
        public int? PriorityId { get; set; }
        public int? ScheduleId { get; set; }
        public virtual List<IdName> BotRuleCategories { get; set; }
        public virtual List<IdName> BotRuleCompanies { get; set; }
        public virtual List<string> BotRuleTags { get; set; }
        public virtual List<IdName> BotRuleUsers { get; set; }
        public virtual List<IdName> BotRuleBotAccounts { get; set; }

        public string PriorityNameXml { get; set; }
        public string ServiceNameXml { get; set; }
        public string StatusNameXml { get; set; }
        public string TaskTypeNameXml { get; set; }
        public string ScheduleNameXml { get; set; }

        /// <summary>
        /// Computed on every read, so changing PriorityNameXml changes PriorityName at once; the
        /// four properties below work the same way.
        /// </summary>
        public string PriorityName => LINQHelper.GetCurrentLanguageText(PriorityNameXml);
        public string ServiceName => LINQHelper.GetCurrentLanguageText(ServiceNameXml);
        public string StatusName => LINQHelper.GetCurrentLanguageText(StatusNameXml);
        public string TaskTypeName => LINQHelper.GetCurrentLanguageText(TaskTypeNameXml);
        public string ScheduleName => LINQHelper.GetCurrentLanguageText(ScheduleNameXml);

        public List<IdName> Priorities { get; set; }
        public List<IdName> Statuses { get; set; }
        public List<IdName> Schedules { get; set; }
        public List<IdName> TaskTypes { get; set; }
        public List<IdName> BotAccounts { get; set; }

        /// <summary>
        /// A null list joins to an empty string instead of throwing; with accounts named "A" and
        /// "B" the result is "A, B". The three joins below follow the same null rule.
        /// </summary>
        public string AccountNames => string.Join(", ", BotRuleBotAccounts?.Select(s => s.Name) ?? new List<string>());
        public string TagNames => string.Join(", ", BotRuleTags ?? new List<string>());
        /// <summary>
        /// Unlike the other joins, each category name is itself passed through
        /// GetCurrentLanguageText before joining.
        /// </summary>
        public string CategoryNames => string.Join(", ", BotRuleCategories?.Select(s => LINQHelper.GetCurrentLanguageText(s.Name)) ?? new List<string>());
        public string CompanyCreatorNames => string.Join(", ", BotRuleCompanies?.Select(s => s.Name) ?? new List<string>());
        public string CreatorNames => string.Join(", ", BotRuleUsers?.Select(s => s.Name) ?? new List<string>());
    }

    public class BotRuleSubmitModel : BotRuleViewModel
    {
        /// <summary>
        /// Tag ids are strings here while the other four id arrays are ints, matching BotRuleTags
        /// being a list of strings.
        /// </summary>
        public virtual string[] TagIds { get; set; }
        public virtual int[] CompanyIds { get; set; }
        public virtual int[] UserIds { get; set; }
        public virtual int[] CategoryIds { get; set; }
        public virtual int[] BotAccountIds { get; set; }
    }
}
