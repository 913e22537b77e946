/*
 * A service stage by id and name, with an optional end date that keeps its UTC offset.
 */
using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class ServiceStageSimpleView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTimeOffset? EndDate { get; set; }
    }
}
