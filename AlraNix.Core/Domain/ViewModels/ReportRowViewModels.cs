using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// One row of the analytical report: a group (category, type, company, user...) and its tasks.
    /// </summary>
    public class AnalyticalReportViewModel
    {
        public int Id { get; set; }

        /// <summary>
        /// The group name: multilingual xml text or plain text.
        /// </summary>
        public string NameXml { get; set; }

        public string Name => NameXml != null && NameXml.TrimStart().StartsWith("<") ? NameXml.GetCurrentLanguageText() : NameXml;

        /// <summary>
        /// Tree path, ids joined by '|'.
        /// </summary>
        public string Path { get; set; }

        public int Level => string.IsNullOrEmpty(Path) ? 0 : Path.Split('|', StringSplitOptions.RemoveEmptyEntries).Length;

        public IQueryable<Task> Tasks { get; set; }
    }

    /// <summary>
    /// One row of the executor report: a user and the tasks where the user is an executor.
    /// </summary>
    public class ExecutorReportViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public IQueryable<Task> Tasks { get; set; }
    }

    /// <summary>
    /// One row of the service report: a service and the tasks of it and its child services.
    /// </summary>
    public class ServiceReportViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Path { get; set; }
        public int Level => string.IsNullOrEmpty(Path) ? 0 : Math.Max(Path.Split('|', StringSplitOptions.RemoveEmptyEntries).Length - 1, 0);
        public IQueryable<Task> Tasks { get; set; }
        public List<int> ServiceIds { get; set; }
    }

    /// <summary>
    /// One row of the status time spent report: a user and the status changes of the user's tasks.
    /// </summary>
    public class StatusTimeSpentReportViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public IQueryable<TaskLifetime> Tasks { get; set; }

        public class UserTransition
        {
            public int TaskId { get; set; }
            public int TaskStatusId { get; set; }
            public int ServiceId { get; set; }
            public int? StartStatusId { get; set; }
            public int? EndStatusId { get; set; }
            public DateTime? StartStatusDate { get; set; }
            public DateTime EndStatusDate { get; set; }
            public TimeSpan? StatusDuration { get; set; }
        }
    }
}
