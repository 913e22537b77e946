/*
 * Bit flags for roles in an event; they combine, so Opener | Executor is 2 + 4 = 6.
 */
using System;

namespace AlraNix.Domain.Notifications
{
    [Flags]
    public enum RoleInEvent
    {
        None = 0,
        Opener = 0b_0000_0010,
        Executor = 0b_0000_0100,
        ExecutorsGroup = 0b_0000_1000,
        Coordinator = 0b_0010_0000,
        Participants = 0b_0100_0000
    }
}
