using System.Collections.Generic;

namespace AlraNix.Common.Filter
{
	/// <summary>
	/// Предоставляет интерфейс для реализации фильтрации на сервере
	/// </summary>
	public interface IFilter
	{
		/// <summary>
		/// Conditions can only be changed in place, while OrConditions can also be replaced as a
		/// whole.
		/// </summary>
		string Name { get; set; }
		/// <summary>
		/// Фильтр является общим для всех пользователей
		/// </summary>
		bool IsCommon { get; set; }
		/// <summary>
		/// Возвращает связку из И-условий
		/// </summary>
		List<IFilterCondition> Conditions { get; }
		/// <summary>
		/// Возвращает связку ИЛИ-условий
		/// </summary>
		List<IFilterCondition> OrConditions { get; set; }
	}
}
