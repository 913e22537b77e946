/*
 * Transition pairs a source and a target by id and name. TransitionViewModel wraps one Transition
 * with the user, the date, and the task, service and status ids it belongs to.
 */
using AlraNix.Common.Domain;
using System;

namespace AlraNix.Domain.Models
{
    public class Transition
    {
        public int IdFrom { get; set; }
        public int IdTo { get; set; }
        public string NameFrom { get; set; }
        public string NameTo { get; set; }
    }

    public class TransitionViewModel : IEntity
    {
       public int Id { get; set; }
       public Transition Transition { get; set; }
       public int UserId { get; set; }
       public string UserName { get; set; }
       public DateTime Date { get; set; }
       public int TaskId { get; set; }
       public int ServiceId { get; set; }
       public int StatusId { get; set; }
    }
}
