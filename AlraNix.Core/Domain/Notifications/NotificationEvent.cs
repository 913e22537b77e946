/*
 * Bit flags for events that can trigger task notifications. Each member has its own bit, so
 * several events can be held in one value and tested with HasFlag or a bitwise and. For example,
 * StatusChanged | NewComments is 16 + 256 = 272.
 */
using System;

namespace AlraNix.Domain.Notifications
{
    [Flags]
    public enum NotificationEvent
    {
        None = 0,
        ManualNotification = 0b_0000_0010,
        AssignToTask = 0b_0000_0100,
        TaskChanged = 0b_0000_1000,
        StatusChanged = 0b_0001_0000,
        ExecutorsChanged = 0b_0010_0000,
        ParticipantsChanged = 0b_0100_0000,
        DeadlineReached = 0b_1000_0000,
        /// <summary>
        /// From here the values jump: this member is 256, and ReactionReached is 1024.
        /// </summary>
        NewComments = 0b_0000_0001_0000_0000,
        ReactionReached = 0b_0000_0100_0000_0000,
        TaskCoordinated = 0b_0000_1000_0000_0000,
        CoordinatorsChanged = 0b_0001_0000_0000_0000,
        ExecutorGroupChanged = 0b_0010_0000_0000_0000,
        TaskEvaluated = 0b_0100_0000_0000_0000,
        CurrentCoordinatorsNotification = 0b_1000_0000_0000_0000,
    }
}
