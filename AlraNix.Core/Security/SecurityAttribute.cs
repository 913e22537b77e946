/*
 * Base access check for classes or methods: any non-null identity passes, and subclasses override
 * IsOK.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Security;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public class SecurityAttribute : Attribute
{
    public virtual bool IsOK(IAlraNixIdentity user)
    {
        return user != null;
    }
}
