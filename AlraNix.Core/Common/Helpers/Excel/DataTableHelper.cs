namespace AlraNix.Common.Helpers.Excel
{
	/// <summary>Names of the service columns of a report table.</summary>
	public static class DataTableHelper
	{
		public const string ReportGroupname = "ReportGroupname";
		public const string ReportTotal = "ReportTotal";
		public const string ExportFontColor = "ExportFontColor";
	}
}
