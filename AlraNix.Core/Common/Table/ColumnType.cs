/*
 * Table column kinds numbered from zero; NoType shares the value of None.
 */
namespace AlraNix.Common.Table
{
	public enum ColumnType
	{
		Options = 0, 
		Column,
		Filter,
		Allow,
		Url,
		Text,
		None,
		NoType = None
	}
}
