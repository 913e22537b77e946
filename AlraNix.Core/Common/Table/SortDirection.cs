/*
 * Column sort states with explicit values; None is the zero default.
 */
namespace AlraNix.Common.Table
{
	public enum SortDirection
	{
		None = 0,
		Ascending = 1,
		Descending = 2,
		Disabled = 3
	}
}
