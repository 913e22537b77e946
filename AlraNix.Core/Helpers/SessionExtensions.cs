/*
 * Checks whether an ASP.NET Core session holds a key by comparing it with each stored key name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Helpers
{
    public static class SessionExtensions
    {
        public static bool HasSessionKey(
          this ISession session,
          string key)
        {
            // The match is ordinal and case-sensitive, so "User" does not find "user".
            return session.Keys
              .ToArray().Any(k => k == key);
        }
    }
}
