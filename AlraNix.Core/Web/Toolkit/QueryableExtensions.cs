/*
 * Wraps a source query in a call to a named Queryable method that takes one lambda, so the
 * source's provider builds a new deferred query.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace AlraNix.Web.Toolkit
{
    public static class QueryableExtensions
    {
        internal static IQueryable CallQueryableMethod(
            this IQueryable source,
            string methodName,
            LambdaExpression selector)
        {
            // The generic arguments are the source element type and the selector's result type;
            // quoting keeps the selector an expression tree for the provider.
            return source.Provider.CreateQuery(
                Expression.Call(
                    typeof(Queryable),
                    methodName,
                    new[] { source.ElementType, selector.Body.Type },
                    new Expression[]
                        {
                            source.Expression,
                            Expression.Quote(selector)
                        }
                    ));
        }
    }
}
