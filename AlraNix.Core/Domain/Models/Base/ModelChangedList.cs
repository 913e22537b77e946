/*
 * Holds entities grouped by insert, update and delete, while ChangeEntity pairs a single entity
 * with its ChangeAction.
 */
using AlraNix.Domain.Enums;
using System.Collections.Generic;

namespace AlraNix.Domain.Models.Base;

public sealed class ChangeEntity
{
    public ChangeAction ChangeAction { get; set; }
    public EntityBase Entity { get; set; }
}

public class ModelChangedList
{
    /// <summary>
    /// All three lists start empty rather than null, though the public setters let callers replace
    /// them.
    /// </summary>
    public ModelChangedList()
    {
        Inserts = new List<EntityBase>();
        Updates = new List<EntityBase>();
        Deletes = new List<EntityBase>();
    }

    public List<EntityBase> Inserts { get; set; }

    public List<EntityBase> Updates { get; set; }

    public List<EntityBase> Deletes { get; set; }
}
