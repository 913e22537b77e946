/*
 * Exposes a task type's common settings as typed properties over a key/value list loaded from the
 * data context. Each constructor resolves a TaskType and fills ListOfSettingsValues once through
 * GetSettingList. Standard types, a missing type or an explicit default request read the global
 * TaskTypeSettings rows; any other type reads its own TaskTypeSettingsValues rows. Each property
 * looks up its own name as the key with First and returns BitValue, or IntValue cast to an enum,
 * so a missing key throws InvalidOperationException. Assigning a property has no effect.
 */
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels;

public sealed class TaskTypeCommonSettigs
{
    public TaskTypeCommonSettigs(AlraNixDataContext dc, Task task)
    {
        // Uses the task's loaded TaskType if present, otherwise queries by TypeId; if neither
        // yields a type, the global defaults are loaded.
        ListOfSettingsValues = GetSettingList(dc, task.TaskType ?? dc.TaskTypes.FirstOrDefault(x => x.Id == task.TypeId));
    }

    public TaskTypeCommonSettigs(AlraNixDataContext dc, int? typeId)
    {
        // A null typeId or an unknown id gives null here, which selects the global defaults.
        var type = dc.TaskTypes.FirstOrDefault(x => x.Id == typeId);
        ListOfSettingsValues = GetSettingList(dc, type);
    }

    public TaskTypeCommonSettigs(AlraNixDataContext dc, TaskType type)
    {
        ListOfSettingsValues = GetSettingList(dc, type);
    }

    /// <summary>
    /// Both true and false end in the global defaults, because the type passed is null either way.
    /// </summary>
    public TaskTypeCommonSettigs(AlraNixDataContext dc, bool isDefaultSetting)
    {
        ListOfSettingsValues = GetSettingList(dc, null, isDefaultSetting);
    }

    public bool ParentAutoDeadline
    {
        // The key is matched by nameof, so renaming this property changes the key looked up and
        // breaks the match with the stored setting keys.
        get => ListOfSettingsValues.First(x => x.Key == nameof(ParentAutoDeadline)).BitValue;
        // Empty setter: assignments are discarded and the getter keeps reading
        // ListOfSettingsValues.
        set { }
    }

    public bool RemoveExecutorsOnServiceChange
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(RemoveExecutorsOnServiceChange)).BitValue;
        set { }
    }

    public bool StatusChildDependOnStatusParent
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(StatusChildDependOnStatusParent)).BitValue;
        set { }
    }

    public bool StatusParentDependOnStatusChilds
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(StatusParentDependOnStatusChilds)).BitValue;
        set { }
    }

    public bool DeadlineChildDependOnDeadlineParent
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(DeadlineChildDependOnDeadlineParent)).BitValue;
        set { }
    }

    public bool OneCategoryOnTicket
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(OneCategoryOnTicket)).BitValue;
        set { }
    }

    public bool OneExecutorOnTicket
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(OneExecutorOnTicket)).BitValue;
        set { }
    }

    public bool ExecutorsFromExecutorGroup
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ExecutorsFromExecutorGroup)).BitValue;
        set { }
    }

    public bool MassIncident
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(MassIncident)).BitValue;
        set { }
    }

    public bool ExecutorWithoutRightOfRefusal
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ExecutorWithoutRightOfRefusal)).BitValue;
        set { }
    }

    public bool ChangeServiceCommentRequired
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ChangeServiceCommentRequired)).BitValue;
        set { }
    }

    public bool ChangeDeadlineCommentRequired
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ChangeDeadlineCommentRequired)).BitValue;
        set { }
    }

    public ResetReactionResolutionOnServiceChangeEnum ResetReactionResolutionOnServiceChange
    {
        // IntValue is cast straight to the enum; an integer with no named member is kept as is
        // rather than rejected.
        get => (ResetReactionResolutionOnServiceChangeEnum)ListOfSettingsValues
            .First(x => x.Key == nameof(ResetReactionResolutionOnServiceChange)).IntValue;
        set { }
    }

    public bool ResetTicketCategoryOnInitialStatus
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ResetTicketCategoryOnInitialStatus)).BitValue;
        set { }
    }

    public bool RemoveParticipantsOnInitialStatus
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(RemoveParticipantsOnInitialStatus)).BitValue;
        set { }
    }

    public bool CantChangeServiceNotInitial
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(CantChangeServiceNotInitial)).BitValue;
        set { }
    }

    public CanChangeStatusOtherThanInitialEnum CanChangeStatusOtherThanInitial
    {
        get => (CanChangeStatusOtherThanInitialEnum)ListOfSettingsValues
            .First(x => x.Key == nameof(CanChangeStatusOtherThanInitial)).IntValue;
        set { }
    }

    public bool ResetReactionResolutionOnInitialStatus
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ResetReactionResolutionOnInitialStatus)).BitValue;
        set { }
    }

    public bool ExpendituresRequired
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ExpendituresRequired)).BitValue;
        set { }
    }

    public bool RecalculateSLATiming
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(RecalculateSLATiming)).BitValue;
        set { }
    }
    
    public bool ResetPriorityOnServiceChange
    {
        get => ListOfSettingsValues.First(x => x.Key == nameof(ResetPriorityOnServiceChange)).BitValue;
        set { }
    }

    /// <summary>
    /// Every property reads this list on each access, so replacing it through the public setter
    /// changes all values at once; if keys repeat, First returns the earliest row.
    /// </summary>
    public List<TaskTypeCommonSettingsView> ListOfSettingsValues { get; set; }

    /// <summary>
    /// The default branch projects TaskTypeSettings directly. The per-type branch takes Key from
    /// the related TaskTypeSetting row, so a type lacking a row for some key makes that property
    /// throw.
    /// </summary>
    private List<TaskTypeCommonSettingsView> GetSettingList(AlraNixDataContext dc, TaskType type,
    bool isDefaultSetting = false)
    {
        if (isDefaultSetting || type == null || type.IsStandart)
            return dc.TaskTypeSettings.Select(s => new TaskTypeCommonSettingsView
            {
                Key = s.Key,
                Value = s.Value,
                IntValue = s.IntValue,
                BitValue = s.BitValue
            }).ToList();
        // type is non-null here because the null case has already returned the defaults.
        return dc.TaskTypeSettingsValues.Where(x => x.TypeId == type.Id).Select(x =>
            new TaskTypeCommonSettingsView
            {
                Key = x.TaskTypeSetting.Key,
                Value = x.Value,
                IntValue = x.IntValue,
                BitValue = x.BitValue
            }).ToList();
    }
}

/// <summary>
/// GetSettingList fills Key, Value, IntValue and BitValue of this row.
/// </summary>
public class TaskTypeCommonSettingsView
{
    public string Key { get; set; }
    public int FieldTypeId { get; set; }
    public string Value { get; set; }
    public int IntValue { get; set; }
    public bool BitValue { get; set; }
}
