/*
 * Describes one template of a task type's complex order. Each referenced task type, service,
 * executor user and executor group is paired with a display name.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeComplexOrderViewModel
    {
        public int Id { get; set; }
        public int TaskTypeId { get; set; }
        public string TemplateName { get; set; }
        public int TemplateTaskTypeId { get; set; }
        public string TemplateTaskTypeName { get; set; }
        public int TemplateServiceId { get; set; }
        public string TemplateServiceName { get; set; }
        /// <summary>
        /// The executor user id and the executor group id are both nullable, so a template need not
        /// set either.
        /// </summary>
        public int? TemplateExecutorUserId { get; set; }
        public string TemplateExecutorUserName { get; set; }
        public int? TemplateExecutorGroupId { get; set; }
        public string TemplateExecutorGroupName { get; set; }
        public string TemplateDescription { get; set; }
    }
}
