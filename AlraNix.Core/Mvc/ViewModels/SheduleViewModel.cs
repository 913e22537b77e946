/*
 * Gathers the data for a schedule view: time slots, task details, descriptions, items and
 * meetings, for a task type and service fixed at construction. The constructor gives each
 * collection an empty instance, so it can be enumerated before a caller assigns one.
 */
using AlraNix.Domain;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AlraNix.Mvc.ViewModels
{
    public class SheduleViewModel
    {
        private readonly int _taskTypeId;
        private readonly int _serviceId;

        public  SheduleViewModel(int taskTypeId, int serviceId)
        {
            TimeList = new DateTime[0];
            Details = new SheduleDetails[0];
            TaskDescriptions = new SheduleTaskDescription[0];
            Items = new SheduleItem[0];
            Meetings = new NameValueCollection();
            _taskTypeId = taskTypeId;
            _serviceId = serviceId;
        }
        public int ServiceId => _serviceId;

        public int TaskTypeId => _taskTypeId;
        public IEnumerable<DateTime> TimeList { get; set; }
        public IEnumerable<SheduleDetails> Details { get; set; }
        public IEnumerable<SheduleTaskDescription> TaskDescriptions { get; set; }
        public IEnumerable<SheduleItem> Items { get; set; }
        /// <summary>
        /// The constructor does not set Intermediate or SheduleDate, so they hold DateTime.MinValue
        /// until assigned.
        /// </summary>
        public DateTime Intermediate { get; set; }
        public NameValueCollection Meetings { get; set; }
        public DateTime SheduleDate { get; set; }
    }
}
