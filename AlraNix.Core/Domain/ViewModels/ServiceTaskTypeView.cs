/*
 * Links a service id to a TaskTypeView under its own IEntity id.
 */
using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    public class ServiceTaskTypeView : IEntity
    {
        public int Id { get; set; }

        public TaskTypeView TaskType { get; set; }

        public int ServiceId { get; set; }
    }
}
