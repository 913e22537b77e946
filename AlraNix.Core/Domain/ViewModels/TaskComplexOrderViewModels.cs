/*
 * Shapes complex-order templates for a task. TaskComplexOrderViewModel splits them into valid
 * templates and templates with errors, and carries a custom setting. Both template kinds extend
 * TaskComplexOrderCreateModel, which holds the ids and names of task type, service, executor user
 * and group, plus dates as strings. The invalid kind adds access flags; the valid kind adds edit
 * flags and auto-assign counts. TaskComplexOrderSubmitModel stands apart, with ids only, a Remove
 * flag and nullable DateTime dates.
 */
using System;
using System.Collections.Generic;

using AlraNix.Domain.Models.TaskTypeCustomSettings;

namespace AlraNix.Domain.ViewModels
{
    public class TaskComplexOrderViewModel
    {
        /// <summary>
        /// Both lists start empty, so callers can add templates without a null check.
        /// </summary>
        public TaskComplexOrderViewModel()
        {
            Templates = new List<TaskComplexOrderValidViewModel>();
            TemplatesWithErrors = new List<TaskComplexOrderInvalidViewModel>();
        }

        public List<TaskComplexOrderValidViewModel> Templates { get; set; }
        public List<TaskComplexOrderInvalidViewModel> TemplatesWithErrors { get; set; }

        public bool AutoAssignmentExecutorsHint { get; set; }

        public ComplexOrderCustomSetting CustomSetting { get; set; }
    }

    /// <summary>
    /// Adds per-template flags for missing service access and missing task-type access.
    /// </summary>
    public class TaskComplexOrderInvalidViewModel : TaskComplexOrderCreateModel
    {
        public bool ServiceNoAccess { get; set; }
        public bool TaskTypeNoAccess { get; set; }
    }

    public class TaskComplexOrderValidViewModel : TaskComplexOrderCreateModel
    {
        public bool CanEditTemplateName { get; set; }
        public bool CanEditTemplateExecutorUserId { get; set; }
        public bool CanEditTemplateExecutorGroupId { get; set; }
        public bool CanEditResolutionDate { get; set; }
        public int AutoAssingUsersCount { get; set; }
        public int AutoAssingGroupsCount { get; set; }
        public bool TaskTypeRequiredFieldsValid { get; set; }

        public TaskComplexOrderValidViewModel()
        {
        }
    }

    public class TaskComplexOrderCreateModel
    {
        public int Id { get; set; }
        public string TemplateName { get; set; }
        public int TemplateTaskTypeId { get; set; }
        public string TemplateTaskTypeName { get; set; }
        public int TemplateServiceId { get; set; }
        public string TemplateServiceName { get; set; }
        public int? TemplateExecutorUserId { get; set; }
        public string TemplateExecutorUserName { get; set; }
        public int? TemplateExecutorGroupId { get; set; }
        public string TemplateExecutorGroupName { get; set; }
        public string TemplateDescription { get; set; }
        /// <summary>
        /// Dates are text here, whereas TaskComplexOrderSubmitModel holds them as nullable DateTime
        /// values.
        /// </summary>
        public string ResolutionDate { get; set; }
        public string ReactionDate { get; set; }
        public int DefaultPriorityId { get; set; }
    }

    public class TaskComplexOrderSubmitModel
    {
        public int Id { get; set; }
        public bool Remove { get; set; }
        public string TemplateName { get; set; }
        public int TemplateTaskTypeId { get; set; }
        public int TemplateServiceId { get; set; }
        public int? TemplateExecutorUserId { get; set; }
        public int? TemplateExecutorGroupId { get; set; }
        public string TemplateDescription { get; set; }
        
        public DateTime? ResolutionDate { get; set; }
        public DateTime? ReactionDate { get; set; }
    }
}
