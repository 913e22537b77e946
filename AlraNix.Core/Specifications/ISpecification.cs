/*
 * Contract that exposes a condition on T as an expression tree and also tests one entity against
 * it.
 */
using System;
using System.Linq.Expressions;

namespace AlraNix.Specifications
{
    public interface ISpecification<T>
    {
        Expression<Func<T, Boolean>> Predicate { get; }
        Boolean IsSatisfiedBy(T entity);

    }
}
