namespace AlraNix.Domain.ViewModels;

using System;
using System.Text;
using System.Xml.Linq;

using Common.Domain;
using Common.Helpers;

using Domain.Models;

/// <summary>
/// The task lifetime full view.
/// </summary>
public class TaskLifetimeFullView : IEntity, ITaskLifetimeView
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the task id.
    /// </summary>
    public int TaskId { get; set; }

    /// <summary>
    /// Gets or sets the task life time id.
    /// </summary>
    public int? TaskLifeTimeId { get; set; }

    /// <summary>
    /// Gets or sets the executors.
    /// </summary>
    public string Executors { get; set; }

    /// <summary>
    /// Gets or sets the executors group.
    /// </summary>
    public string ExecutorsGroup { get; set; }

    /// <summary>
    /// Gets or sets the participants.
    /// </summary>
    public string Participants { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is public.
    /// </summary>
    public bool IsPublic { get; set; }

    /// <summary>
    /// Gets or sets the status id.
    /// </summary>
    public int? StatusId { get; set; }

    /// <summary>
    /// Gets or sets the status is concurrence.
    /// </summary>
    public bool? StatusIsConcurrence { get; set; }

    /// <summary>
    /// Gets or sets the status image 16.
    /// </summary>
    public string StatusImage16 { get; set; }

    /// <summary>
    /// Gets the status name.
    /// </summary>
    public string StatusName => NameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the comments.
    /// </summary>
    public string Comments { get; set; }

    /// <summary>
    /// Gets or sets the user name.
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Gets or sets the date.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Gets or sets the creator.
    /// </summary>
    public string Creator { get; set; }

    /// <summary>
    /// Gets or sets the task coordination lists id.
    /// </summary>
    public int? TaskCoordinationListsId { get; set; }

    /// <summary>
    /// Gets or sets the user id.
    /// </summary>
    public int? UserId { get; set; }

    /// <summary>
    /// Gets the encoded user id.
    /// </summary>
    public string UserHashId => !UserId.HasValue ? string.Empty : FormatHelper.EncodeRsa(UserId.ToString());

    /// <summary>
    /// Gets or sets the name xml.
    /// </summary>
    public XElement NameXml { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether has life time.
    /// </summary>
    public bool HasLifeTime { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the service id.
    /// </summary>
    public int ServiceId { get; set; }

    /// <summary>
    /// Gets the service name.
    /// </summary>
    public string ServiceName => ServiceNameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the service name xml.
    /// </summary>
    public XElement ServiceNameXml { get; set; }

    /// <summary>
    /// Gets or sets the priority id.
    /// </summary>
    public int PriorityId { get; set; }

    /// <summary>
    /// Gets the priority name.
    /// </summary>
    public string PriorityName => PriorityNameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the priority name xml.
    /// </summary>
    public XElement PriorityNameXml { get; set; }

    /// <summary>
    /// Gets or sets the deadline.
    /// </summary>
    public DateTime? Deadline { get; set; }

    /// <summary>
    /// Gets or sets the files.
    /// </summary>
    public string Files { get; set; }

    /// <summary>
    /// Gets or sets the changed.
    /// </summary>
    public DateTime Changed { get; set; }

    /// <summary>
    /// Gets or sets the categories.
    /// </summary>
    public string Categories { get; set; }

    /// <summary>
    /// Gets or sets the device OS.
    /// </summary>
    public DeviceOS? DeviceOS { get; set; }

    /// <summary>
    /// Gets or sets the device version.
    /// </summary>
    public string DeviceVer { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether all executors removed.
    /// </summary>
    public bool AllExecutorsRemoved { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether executors group removed.
    /// </summary>
    public bool ExecutorsGroupRemoved { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the comment is editable.
    /// </summary>
    public bool IsCommentEditable { get; set; }

    /// <summary>
    /// Gets or sets the comment edit date.
    /// </summary>
    public DateTime? CommentEditDate { get; set; }

    /// <summary>
    /// Gets or sets the email.
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the subject.
    /// </summary>
    public string Subject { get; set; }

    /// <summary>
    /// Gets or sets the message.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the color.
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    /// Gets or sets the evaluation id.
    /// </summary>
    public int? EvaluationId { get; set; }

    /// <summary>
    /// Gets or sets the evaluation name.
    /// </summary>
    public string EvaluationName { get; set; }

    /// <summary>
    /// Appends the changes against the previous history entry.
    /// </summary>
    /// <param name="data">
    /// The data.
    /// </param>
    /// <param name="previous">
    /// The previous history entry.
    /// </param>
    /// <param name="isFirst">
    /// The is first.
    /// </param>
    /// <param name="userRoleType">
    /// The user role type.
    /// </param>
    /// <returns>
    /// The <see cref="string"/>.
    /// </returns>
    public string GetTaskLifeTime(StringBuilder data, TaskHistory previous, bool isFirst, int userRoleType)
    {
        // Builds one "|"-separated line of readable changes by comparing this entry with the
        // previous history record and appends it to the shared builder; the returned string is the
        // whole builder, not just this entry.
        if (Name != previous.Name)
        {
            data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskNameLifeTime") + " -> " + Name + "|");
        }

        // A leading "-" in the executors text marks a removal; anything else is reported as an
        // addition. An empty string means no change for this entry.
        if (Executors != "" && Executors != previous.Executors)
        {
            data.Append((Executors.StartsWith("-") ? ResourceHelper.GeneralResource("Task.ExecutorsRemoved") : ResourceHelper.GeneralResource("Task.ExecutorsAdded")) + " : " + FormatHelper.RemoveTags(Executors) + "|");
        }

        if (ExecutorsGroup != "")
        {
            // The group is reported when the previous record had no group, or its group name
            // differs.
            if (previous.ExecutorGroup != null && ExecutorsGroup != previous.ExecutorGroup.Name || previous.ExecutorGroup == null)
            {
                data.Append((ExecutorsGroup.StartsWith("-") ? ResourceHelper.GeneralResource("Task.ExecutorsGroupRemoved") : ResourceHelper.GeneralResource("Task.ExecutorsGroupAdded")) + " : " + FormatHelper.RemoveTags(ExecutorsGroup) + "|");
            }
        }

        if (Participants != "" && Participants != previous.Participants)
        {
            data.Append((Participants.StartsWith("-") ? ResourceHelper.GeneralResource("Task.DeletedParticipants") : ResourceHelper.GeneralResource("Task.AssignedParticipants")) + " : " + FormatHelper.RemoveTags(Participants) + "|");
        }

        // The first entry always reports the status, even when it equals the previous one.
        if (isFirst || StatusId != previous.StatusId)
        {
            data.Append(ResourceHelper.GeneralResource("Task.ChangedTaskStatus") + " -> " + StatusName + "|");
        }

        // The previous creator name is stripped of tags before comparing, and an empty creator is
        // never reported.
        if (Creator != FormatHelper.RemoveTags(previous.Creator.Name) && !string.IsNullOrEmpty(Creator))
        {
            data.Append(ResourceHelper.GeneralResource("Task.CreatorChanged") + ":" + Creator + "|");
        }

        if (Description != previous.Description)
        {
            if (string.IsNullOrEmpty(Description))
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskDiscriptionLifeTime") + " -> " + ResourceHelper.GeneralResource("Task.DecriptionDeleted") + "|");
            }
            else
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskDiscriptionLifeTime") + " -> " + Description + "|");
            }
        }

        if (ServiceId != previous.ServiceId)
        {
            data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskServiceLifeTime") + " -> " + ServiceName + "|");
        }

        if (PriorityId != previous.PriorityId)
        {
            data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskPriorityLifeTime") + " -> " + PriorityName + "|");
        }

        if (Deadline != previous.Deadline)
        {
            // A null deadline converts to an empty string, so this branch reports the deadline as
            // removed.
            if (string.IsNullOrEmpty(Deadline.ToString()))
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskDeadlineLifeTime") + " -> " + ResourceHelper.GeneralResource("Task.DeadlineLifeTimeDeleted") + "|");
            }
            else
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskDeadlineLifeTime") + " -> " + FormatHelper.ToDateString(Deadline) + "|");
            }
        }

        if (Files != previous.Files)
        {
            // Clearing the files is reported only when the previous record had files; any other
            // difference is reported as an addition.
            if (string.IsNullOrEmpty(Files) && previous.Files != null)
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskFilesLifeTime") + "|");
            }
            else
            {
                data.Append(ResourceHelper.GeneralResource("Task.AddTaskFilesLifeTime") + "|");
            }
        }

        // Null and empty categories count as equal, so switching between them is not logged.
        if ((Categories ?? string.Empty) != (previous.Categories ?? string.Empty))
        {
            if (string.IsNullOrEmpty(Categories))
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskCategoryLifeTime") + " -> " + ResourceHelper.GeneralResource("Task.CategoriesDeleted") + "|");
            }
            else
            {
                data.Append(ResourceHelper.GeneralResource("Task.ChangeTaskCategoryLifeTime") + " -> " + Categories + "|");
            }
        }

        if (Comments != null)
        {
            // Comments tagged "[INTERNAL]" are shown only to role type 1, and the tag is stripped
            // before output.
            if (Comments.IndexOf("[INTERNAL]", StringComparison.Ordinal) == -1
                || (Comments.IndexOf("[INTERNAL]", StringComparison.Ordinal) != -1 && userRoleType == (int)Enums.RoleType.Executor))
            {
                // Other role types see the comment only when the previous lifetime entry is
                // missing, has no comment, or is public.
                if (userRoleType == (int)Enums.RoleType.Executor || previous.TaskLifetime?.Comments == null || (previous.TaskLifetime?.IsPublic ?? true))
                {
                    data.Append(Comments.Replace("[INTERNAL]", "") + "|");
                }
            }
        }

        return data.ToString();
    }
}
