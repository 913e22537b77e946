namespace AlraNix.Common.Enums
{
	/// <summary>
	/// Тип записи в логе
	/// </summary>
	public enum ElvetixLogType : byte
	{
		/// <summary>
		/// Byte-sized and starting at 1, so Message is 2 and 0 is no defined type.
		/// </summary>
		Error = 1,
		Message,
	}
}
