using System.Collections.Specialized;
using System.Linq;
using AlraNix.Specifications;

namespace AlraNix.Common.Filter
{
	/// <summary>
	/// Предоставляет интерфейс для реализации одного условия фильтрации записей
	/// </summary>
	public interface IFilterCondition<TEntity> : IFilterCondition where TEntity : class, new()
	{
		/// <summary>
		/// Takes a query and returns the narrowed query, so conditions can be applied one after
		/// another.
		/// </summary>
		IQueryable<TEntity> Filter(IQueryable<TEntity> list);
	}

	/// <summary>
	/// Предоставляет интерфейс для реализации одного условия фильтрации записей
	/// </summary>
	public interface IFilterCondition
	{
		string Column { get; }

		bool Active { get; }

		string Render();

		string ToSQLString();
		
		/// <summary>
		/// Loads the condition's values from request parameters given as a name/value collection.
		/// </summary>
		void Init(NameValueCollection req);

		string GroupName { get; set; }

		bool IsAdditional { get; }
	}

	public interface IOrFilterCondition<TEntity> : IFilterCondition<TEntity> where TEntity : class, new()
	{
		/// <summary>
		/// Supplies a specification that is combined by OR rather than applied through Filter.
		/// </summary>
		ISpecification<TEntity> OrFilter();
	}
}
