/*
 * Data for one child-task template: required type and service ids, an optional executor user or
 * group, and nullable name and description text.
 */
#nullable enable
namespace AlraNix.Domain.ViewModels;

/// <summary>
/// Дочерние заявки
/// </summary>
public class TaskTypeComplexOrderSubmitModel
{
    public int Id { get; set; }
    public bool Remove { get; set; }
    public string? TemplateName { get; set; }
    public int TemplateTaskTypeId { get; set; }
    public int TemplateServiceId { get; set; }
    public int? TemplateExecutorUserId { get; set; }
    public int? TemplateExecutorGroupId { get; set; }
    public string? TemplateDescription { get; set; }
}
