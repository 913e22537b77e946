/*
 * Wraps a predicate expression as a specification. The expression tree is kept for query providers
 * and compiled once in the constructor for in-memory checks by IsSatisfiedBy.
 */
namespace AlraNix.Specifications
{
	using System;
	using System.Linq;
	using System.Linq.Expressions;

	public class Specification<T> : ISpecification<T>
	{
		private readonly Expression<Func<T, bool>> _predicate;
		private readonly Func<T, bool> _predicateCompiled;

		public Specification(Expression<Func<T, bool>> predicate)
		{
			if (predicate == null)
			{
				throw new ArgumentNullException("predicate", "Expected a non null expression as a predicate for the specification.");
			}
			_predicate = predicate;
			_predicateCompiled = predicate.Compile();
		}

		public Expression<Func<T, bool>> Predicate
		{
			get { return _predicate; }
		}

		public bool IsSatisfiedBy(T entity)
		{
			return _predicateCompiled(entity);
		}

		/// <summary>
		/// A null operand yields the other one, and two nulls yield null. Otherwise the right
		/// predicate is invoked on the left's parameter and joined with AndAlso, and the new
		/// specification is compiled again.
		/// </summary>
		public static Specification<T> operator &(Specification<T> leftHand, Specification<T> rightHand)
		{
			if (rightHand == null || leftHand == null)
			{
				return rightHand ?? leftHand;
			}
			var invokedExpression = Expression.Invoke(rightHand.Predicate, leftHand.Predicate.Parameters.Cast<Expression>());

			return new Specification<T>(Expression.Lambda<Func<T, bool>>(Expression.MakeBinary(ExpressionType.AndAlso, leftHand.Predicate.Body, invokedExpression), leftHand.Predicate.Parameters));
		}

		public static Specification<T> operator |(Specification<T> leftHand, Specification<T> rightHand)
		{
			if (rightHand == null || leftHand == null)
			{
				return rightHand ?? leftHand;
			}
			// Built the same way as &, but joined with OrElse, so the right side runs only when
			// the left is false.
			var invokedExpression = Expression.Invoke(rightHand.Predicate, leftHand.Predicate.Parameters);
			return new Specification<T>(Expression.Lambda<Func<T, bool>>(Expression.MakeBinary(ExpressionType.OrElse, leftHand.Predicate.Body, invokedExpression), leftHand.Predicate.Parameters));
		}
	}
}
