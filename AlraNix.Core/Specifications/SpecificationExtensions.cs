/*
 * Method-call forms of AND and OR over the specification interface, each returning a new
 * Specification built from both predicates.
 */
using System;
using System.Linq.Expressions;

namespace AlraNix.Specifications
{
    public static class SpecificationExtensions
    {
        public static ISpecification<T> And<T>(this ISpecification<T> leftHand, ISpecification<T> rightHand)
        {
            // If either operand is null, the other is returned unchanged.
            if (leftHand == null || rightHand == null)
            {
                return leftHand ?? rightHand;
            }

            // Invoking the right predicate with the left's parameters gives the combined lambda
            // one parameter. AndAlso skips the right side when the left is false.
            var invokedExpression = Expression.Invoke(rightHand.Predicate, leftHand.Predicate.Parameters);
            return new Specification<T>(Expression.Lambda<Func<T, bool>>(Expression.MakeBinary(ExpressionType.AndAlso, leftHand.Predicate.Body, invokedExpression), leftHand.Predicate.Parameters));
        }

        public static ISpecification<T> Or<T>(this ISpecification<T> leftHand, ISpecification<T> rightHand)
        {
            if (leftHand == null || rightHand == null)
            {
                return leftHand ?? rightHand;
            }

            // Works like And, but OrElse evaluates the right side only when the left is false.
            var invokedExpression = Expression.Invoke(rightHand.Predicate, leftHand.Predicate.Parameters);
            return new Specification<T>(Expression.Lambda<Func<T, bool>>(Expression.MakeBinary(ExpressionType.OrElse, leftHand.Predicate.Body, invokedExpression), leftHand.Predicate.Parameters));
        }
    }
}
