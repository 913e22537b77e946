/*
 * Resolves an identity's time zone, giving null when the identity or its TimeZoneId is missing.
 */
using System;

namespace AlraNix.Security;

public static class AlraNixIdentityExtensions
{
    public static TimeZoneInfo? GetTimeZoneInfo(this IAlraNixIdentity? alraNixIdentity)
    {
        return alraNixIdentity is null || alraNixIdentity.TimeZoneId == null ? null : TimeZoneInfo.FindSystemTimeZoneById(alraNixIdentity.TimeZoneId);
    }
}
