/*
 * Describes a weighted bot rule holding a service and status, with optional type, priority and
 * schedule ids.
 */
namespace AlraNix.Domain.ViewModels;

public interface IBotRule
{
    int Id { get; set; }
    int Weight { get; set; }
    int ServiceId { get; set; }
    int? TaskTypeId { get; set; }
    int StatusId { get; set; }
    int? PriorityId { get; set; }
    int? ScheduleId { get; set; }
}
