using System;
using System.Linq.Expressions;

namespace AlraNix.Specifications
{
    public static class SpecificationExtensions
    {
        public static ISpecification<T> And<T>(this ISpecification<T> rightHand, ISpecification<T> leftHand)
        {
            if (rightHand == null || leftHand == null)
            {
                return rightHand ?? leftHand;
            }

            var invokedExpression = Expression.Invoke(leftHand.Predicate, rightHand.Predicate.Parameters);
            return new Specification<T>(Expression.Lambda<Func<T, bool>>(Expression.MakeBinary(ExpressionType.AndAlso, rightHand.Predicate.Body, invokedExpression), rightHand.Predicate.Parameters));
        }

        public static ISpecification<T> Or<T>(this ISpecification<T> rightHand, ISpecification<T> leftHand)
        {
            if (rightHand == null || leftHand == null)
            {
                return rightHand ?? leftHand;
            }

            var invokedExpression = Expression.Invoke(leftHand.Predicate, rightHand.Predicate.Parameters);
            return new Specification<T>(Expression.Lambda<Func<T, bool>>(Expression.MakeBinary(ExpressionType.OrElse, rightHand.Predicate.Body, invokedExpression), rightHand.Predicate.Parameters));
        }
    }
}
