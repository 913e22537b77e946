namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;

using Models;

/// <summary>
/// The task main field files view model.
/// </summary>
public class TaskMainFieldFilesViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TaskMainFieldFilesViewModel"/> class.
    /// </summary>
    /// <param name="isNewTask">
    /// The is new task.
    /// </param>
    /// <param name="taskId">
    /// The task id.
    /// </param>
    /// <param name="files">
    /// The files.
    /// </param>
    public TaskMainFieldFilesViewModel(bool isNewTask, int taskId, List<TaskFile> files)
    {
        // Files is never null after construction: a null list is replaced by an empty one.
        IsNewTask = isNewTask;
        TaskId = taskId;
        Files = files ?? new List<TaskFile>();
    }

    /// <summary>
    /// Gets a value indicating whether the task is new.
    /// </summary>
    public bool IsNewTask { get; private set; }

    /// <summary>
    /// Gets the task id.
    /// </summary>
    public int TaskId { get; private set; }

    /// <summary>
    /// Gets the files.
    /// </summary>
    public List<TaskFile> Files { get; private set; }
}
