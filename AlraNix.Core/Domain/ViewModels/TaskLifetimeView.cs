namespace AlraNix.Domain.ViewModels;

using System;
using System.Xml.Linq;

using Common.Domain;
using Common.Helpers;

using Domain.Models;

/// <summary>
/// The task lifetime view.
/// </summary>
public class TaskLifetimeView : IEntity, ITaskLifetimeView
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
    /// Gets or sets the executors.
    /// </summary>
    public string Executors { get; set; }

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
    /// Gets or sets the changed.
    /// </summary>
    public DateTime Changed { get; set; }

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
    /// Gets or sets the device OS.
    /// </summary>
    public DeviceOS? DeviceOS { get; set; }

    /// <summary>
    /// Gets or sets the device version.
    /// </summary>
    public string DeviceVer { get; set; }

    /// <summary>
    /// Gets or sets the added files.
    /// </summary>
    public string AddedFiles { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the comment is editable.
    /// </summary>
    public bool IsCommentEditable { get; set; }

    /// <summary>
    /// Gets or sets the comment edit date.
    /// </summary>
    public DateTime? CommentEditDate { get; set; }

    /// <summary>
    /// Gets or sets the color.
    /// </summary>
    public string Color { get; set; }
}
