namespace AlraNix.Domain.ViewModels
{
	/// <summary>
	/// Form data for saving the current list state as a new filter or over an existing one.
	/// </summary>
	public class SaveStateFilterView
	{
		/// <summary>
		/// Идентификатор изменяемого фильтра
		/// </summary>
		public int? OldFilterId { get; set; }

		/// <summary>
		/// Название нового фильтра
		/// </summary>
		public string FilterName { get; set; }

		/// <summary>
		/// Признак того, что это общий фильтр
		/// </summary>
		public bool CommonFilter { get; set; }

		/// <summary>
		/// Признак того, что новый общий фильтр сделали фильтром по умолчанию
		/// </summary>
		public bool IsDefault { get; set; }

		/// <summary>
		/// Идентификатор фильтра, послуживший основой для создания нового фильтра
		/// </summary>
		public int? AppliedFilter { get; set; }
	}
}
