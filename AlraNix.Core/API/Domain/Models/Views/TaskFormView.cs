/*
 * Everything a task form needs in one response: the task as an untyped object, its type and type
 * settings, the rights view, and lookup lists of priorities, services, statuses and users.
 */
using System;
using System.Collections.Generic;
using AlraNix.Domain.ViewModels;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskFormView
    {
        public List<TaskPriorityView> Priorities { get; set; }

        public TaskRightsView Rights { get; set; }

        public TaskTypeCommonSettigs TaskTypeSettings { get; set; }

        public List<ServiceView> Services { get; set; }

        public List<TaskStatusView> Statuses { get; set; }

        public Object Task { get; set; }

        public TaskTypeView TaskType { get; set; }

        public List<UserView> Users { get; set; }
    }
}
