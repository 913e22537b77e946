/*
 * Action constraint that lets an action be chosen only when the query string holds at least one of
 * the given names, ignoring case. With no names it always accepts; for example, names "id" and
 * "name" accept "?ID=5".
 */
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using System;
using System.Linq;

namespace AlraNix.API.Domain.Security
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class QueryParameterConstraintAttribute : Attribute, IActionConstraint
    {
        private readonly string[] _parameterName;

        public QueryParameterConstraintAttribute(params string[] parameterName)
        {
            _parameterName = parameterName;
        }
        public bool Accept(ActionConstraintContext context)
        {
            return _parameterName.Length == 0
                   || context.RouteContext.HttpContext.Request.Query.Keys.Any(
                       s => _parameterName.Any(ss => ss.ToLower() == s.ToLower()));
        }

        public int Order { get; }
    }
}
