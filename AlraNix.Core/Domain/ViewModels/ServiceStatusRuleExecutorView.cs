/*
 * Flat row linking a service status rule to a status. It carries flags to delete executors and
 * observers, plus nullable ids, names, company names and archive flags for an executor, an
 * executor group and an observer.
 */
namespace AlraNix.Domain.ViewModels
{
    using System.Xml.Linq;

    using AlraNix.Common.Helpers;

    public class ServiceStatusRuleExecutorView
    {
        public int RuleId { get; set; }

        public int StatusId { get; set; }

        public XElement StatusNameXml { get; set; }

        /// <summary>
        /// Computed from StatusNameXml in the current language on every read, so StatusNameXml must
        /// be set first.
        /// </summary>
        public string StatusName => this.StatusNameXml.GetCurrentLanguageText();

        public bool DeleteExecutors { get; set; }

        public bool DeleteObservers { get; set; }

        public int? ExecutorId { get; set; }

        public bool? ExecutorIsArchive { get; set; }

        public string ExecutorName { get; set; }

        public string ExecutorCompanyName { get; set; }

        public int? ExecutorGroupId { get; set; }

        public string ExecutorGroupName { get; set; }

        public int? ObserverId { get; set; }

        public string ObserverName { get; set; }

        public string ObserverCompanyName { get; set; }

        public bool? ObserverIsArchive { get; set; }
    }
}
