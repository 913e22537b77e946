/*
 * Tracks edits to a Task so callers can read what changed. The constructor hooks the task's
 * PropertyChanged event and the CollectionChanged events of its executor, participant, expense,
 * asset and category collections. Each event adds lowercase block names to ChangedBlocks, and
 * property changes also OR bits into NotificationEvent and UpdatedColumns. Edits inside the task's
 * Data object are seen only after InitDataChangeEvent is called, or after Data itself is replaced.
 * MergeBlocksChanged adds block names sent by a client to the same set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;

namespace AlraNix.Domain.ViewModels;

public class TaskChangesObserver
{
    public NotificationEvent NotificationEvent { get; set; }

    public UpdatedColumns UpdatedColumns { get; set; }

    public bool DataChanged { get; set; }

    /// <summary>
    /// A HashSet, so a block reported many times is stored once.
    /// </summary>
    public HashSet<string> ChangedBlocks { get; set; } = new();

    private readonly Task _task;

    public TaskChangesObserver(Task task)
    {
        _task = task;
        _task.PropertyChanged += _task_PropertyChanged;
        // Collection handlers only record the block; they set no notification or column flag.
        _task.TaskExecutors.CollectionChanged += (sender, e) => ChangedBlocks.Add(TaskSubmitEnums.taskexecutors);
        _task.TaskParticipants.CollectionChanged += (sender, e) => ChangedBlocks.Add(TaskSubmitEnums.taskparticipants);
        _task.TaskExpenses.CollectionChanged += (sender, e) => ChangedBlocks.Add(TaskSubmitEnums.taskexpenses);
        _task.TaskAssets.CollectionChanged += (sender, e) => ChangedBlocks.Add(TaskSubmitEnums.assetids);
        _task.TaskCategories.CollectionChanged += (sender, e) => ChangedBlocks.Add(TaskSubmitEnums.categoryids);
    }

    public void InitDataChangeEvent()
    {
        // Null Data is skipped. Each call adds another handler, and each handler only sets
        // DataChanged to true, so extra calls repeat the same assignment.
        if (_task.Data != null)
            _task.Data.Changed += (o, e) => DataChanged = true;
    }

    private void _task_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // An upper-cased copy for comparisons; PropertyName must be non-null because
        // ToUpperInvariant is called on it directly.
        var propertyNameUpper = e.PropertyName.ToUpperInvariant();
        // Every property name is added lowercased before any specific token below, e.g. "Deadline"
        // adds "deadline".
        ChangedBlocks.Add(e.PropertyName.ToLower());

        if (propertyNameUpper == "CREATORID" || propertyNameUpper == "CREATOR")
        {
            ChangedBlocks.Add(TaskSubmitEnums.creatorid);
            // |= keeps bits set by earlier events, so one observer gathers every kind of change
            // since construction.
            NotificationEvent |= NotificationEvent.TaskChanged;
        }

        // Service changes add no TaskSubmitEnums token, only the generic lowercase name recorded
        // above.
        if (propertyNameUpper == "SERVICEID" || propertyNameUpper == "SERVICE")
        {
            NotificationEvent |= NotificationEvent.TaskChanged;
            UpdatedColumns |= UpdatedColumns.ServiceChange;
        }

        if (propertyNameUpper == "STATUSID" || propertyNameUpper == "STATUS")
        {
            ChangedBlocks.Add(TaskSubmitEnums.statusid);
            NotificationEvent |= NotificationEvent.StatusChanged;
        }

        if (propertyNameUpper == "PRIORITYID" || propertyNameUpper == "PRIORITY")
        {
            ChangedBlocks.Add(TaskSubmitEnums.priorityid);
            UpdatedColumns |= UpdatedColumns.PriorityChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;
        }

        if (propertyNameUpper == "NAME")
        {
            UpdatedColumns |= UpdatedColumns.NameChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;
        }

        if (propertyNameUpper == "DESCRIPTION")
        {
            UpdatedColumns |= UpdatedColumns.DescriptionChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;
        }

        if (propertyNameUpper == "DEADLINE")
        {
            UpdatedColumns |= UpdatedColumns.DeadlineChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;
        }

        if (propertyNameUpper == "COMPLETIONSTATUS")
        {
            UpdatedColumns |= UpdatedColumns.CompletionStatusChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;

        }

        // Group changes raise ExecutorGroupChanged, not TaskChanged.
        if (propertyNameUpper == "EXECUTORGROUP" || propertyNameUpper == "EXECUTORGROUPID")
        {
            ChangedBlocks.Add(TaskSubmitEnums.taskexecutorgroup);
            NotificationEvent |= NotificationEvent.ExecutorGroupChanged;
        }

        if (propertyNameUpper == "FILES")
        {
            UpdatedColumns |= UpdatedColumns.FileListChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;
        }

        if (propertyNameUpper == "PARTICIPANTS")
        {
            ChangedBlocks.Add(TaskSubmitEnums.taskparticipants);
            NotificationEvent |= NotificationEvent.ParticipantsChanged;
        }

        if (propertyNameUpper == "EXECUTORS")
        {
            ChangedBlocks.Add(TaskSubmitEnums.taskexecutors);
            NotificationEvent |= NotificationEvent.ExecutorsChanged;
        }
        if (propertyNameUpper == "CATEGORIES")
        {
            ChangedBlocks.Add(TaskSubmitEnums.categoryids);
            UpdatedColumns |= UpdatedColumns.CategoriesChanged;
            NotificationEvent |= NotificationEvent.TaskChanged;
        }
        // Assets record the block but set no notification or column flag.
        if (propertyNameUpper == "ASSETS")
        {
            ChangedBlocks.Add(TaskSubmitEnums.assetids);
        }
        if (propertyNameUpper == "DATA" || propertyNameUpper == "DATAMAPPED")
        {
            DataChanged = true;
            // Subscribes to the newly assigned Data, so later in-place edits are also caught.
            InitDataChangeEvent();
        }
    }

    public void MergeBlocksChanged(string requestBlocks)
    {
        // Null or empty input adds nothing.
        if (!string.IsNullOrEmpty(requestBlocks))
        {
            // Only the whole string is trimmed, so " A, b " yields "a" and " b", with the inner
            // space kept.
            var blocks = requestBlocks.Trim().ToLower().Split(',');

            for (int i = 0; i < blocks.Length; i++)
            {
                ChangedBlocks.Add(blocks[i]);
            }
        }
    }
}
