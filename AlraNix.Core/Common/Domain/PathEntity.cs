namespace AlraNix.Common.Domain
{
	/// <summary>
	/// Информация о пути к подразделению
	/// </summary>
	public class PathEntity : IEntity
	{
		/// <summary>
		/// Path and FullName are nullable and may be unset.
		/// </summary>
		public int Id { get; set; }
		public string? Path { get; set; }
		public string? FullName { get; set; }
	}
}
