/*
 * Minimal id and name pair for a task type field.
 */
namespace AlraNix.Domain.ViewModels;

public class TaskTypeFieldShortView
{
    public int Id { get; set; }
    public string Name { get; set; }
}
