/*
 * Names a stage with an id, a default flag and an optional date, and implements IEntity.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
using System;

namespace AlraNix.Domain.ViewModels
{
    public class ServiceStageView : IEntity
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public DateTime? Date { get; set; }
    }
}
