/*
 * Bit flags that combine: Status is 1 and CreatorChanged is 2, so 3 means both and None means
 * neither.
 */
using System;

namespace AlraNix.Domain.Notifications
{
    [Flags]
    public enum ChangesForLifetime
    {
        None = 0,
        Status = 0b_0001,
        CreatorChanged = 0b_0010
    }
}
