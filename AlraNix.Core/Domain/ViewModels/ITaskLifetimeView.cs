/*
 * One lifetime entry: change time, comments, an editable flag and an optional user id.
 */
using System;

namespace AlraNix.Domain.ViewModels;

public interface ITaskLifetimeView
{
    DateTime Changed { get; set; }
    string Comments { get; set; }
    bool IsCommentEditable { get; set; }
    int? UserId { get; set; }
}
