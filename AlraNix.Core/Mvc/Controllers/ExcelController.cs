/*
 * Produces Excel downloads. ExportTable fills a server-side .xls template with a DataTable's
 * column titles and cell text. ExportRowToChart builds an .xlsx workbook with a data sheet and a
 * stacked column chart from two pipe-separated form fields. Both pass the finished MemoryStream to
 * RenderExcel, which writes attachment headers and copies the bytes into the response body.
 */
using AlraNix.Security;

using System.Web;
using System;
using System.Data;
using System.IO;

using AlraNix.Common;
using AlraNix.Common.Table;
using AlraNix.Common.Filter;

using AlraNix.Common.Helpers;


using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Toolkit;

using NPOI.POIFS.FileSystem;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

using OfficeOpenXml;
using System.Globalization;

using JetBrains.Annotations;

namespace AlraNix.Mvc.Controllers
{
    [AlraNix.Security.Security]
    public class ExcelController : ControllerBase
    {
        private const string EscapeString = "X Z X Z Z X Z X Z C A";

        public void ExportTable(DataTable dt)
        {
			try
			{
				var fs = new FileStream(MapPath("~/templates/template.xls"), FileMode.Open, FileAccess.Read);
				var templateWorkbook = new HSSFWorkbook(fs, true);

				var backup = LINQHelper.CopyObject(templateWorkbook);

				var sheet = templateWorkbook.GetSheet("Sheet1");

				var headerRow = sheet.GetRow(0);

				// индекс столбца
				var colIndex = 0;

				// индекс строки
				var rowIndex = 1;

				foreach (Column col in dt.Columns)
				{
					// The template must already contain the header row and its cells, because
					// cells are fetched with GetCell rather than created. colIndex ends as the
					// column count and bounds the data loop below.
					headerRow.GetCell(colIndex).SetCellValue(col.Title);
					sheet.SetColumnWidth(colIndex, col.Width);

					colIndex++;
				}

				foreach (DataRow row in dt.Rows)
				{
					var dataRow = sheet.GetRow(rowIndex);

					for (var i = 0; i < colIndex; i++)
					{
						dataRow.GetCell(i).SetCellValue(row[i].ToString());
					}

					rowIndex++;
				}

				sheet.ForceFormulaRecalculation = true;

				// будем выводить в сам браузер	
				var ms = new MemoryStream();
				templateWorkbook.Write(ms);
				RenderExcel(ms, "export");

				// бекапим шаблон 
				backup.Write(ms);
				ms.Close();
				fs.Close();
			}
			catch
			{
				throw;
			}
        }

        public void RenderExcel(MemoryStream ms, string filename)
        {
            if(string.IsNullOrEmpty(filename)) filename = "tempfile";

			// Headers are written only when Content-Disposition is not already present, so an
			// earlier call keeps its file name and content type.
			if (!Response.Headers.ContainsKey("Content-Disposition"))
			{
				Response.ContentType = "application/vnd.ms-excel";
				Response.Headers.Add("Content-Disposition", string.Format("attachment;filename={0}.xls", filename));
			}

            var stream = Response.Body;

            using(ms)
            {
                // The stream was just written and sits at its end, so it is rewound before
                // copying; the using block disposes it afterwards.
                ms.Position = 0;

                var data = new byte[4096];
                var size = 0;

                while ((size = ms.Read(data, 0, 4096)) > 0)
                {
					stream.WriteAsync(data, 0, size).GetAwaiter().GetResult();
                }
            }
        }

        //делаю график с накоплением для одного ряда данных
        public void ExportRowToChart()
        {

            var ep = new ExcelPackage();

			// массивы данных
			var aData = Common.Helpers.RequestHelper.QueryForm(Request, "aParam")?.Replace("\"", string.Empty).Split('|');
			var bData = Common.Helpers.RequestHelper.QueryForm(Request, "bParam")?.Replace("\"", string.Empty).Split('|');

            var ws = ep.Workbook.Worksheets.Add("Graph");
            var wsd = ep.Workbook.Worksheets.Add("Data");

            int c = 0, i = 0;
            string suffix = "";

			//массив заголовков (заголовки дней)
            for (var l = 1; l < aData.Length - 1; l++)
            {
				var range = GetExcelColumnName(l + 1) + "1";
				wsd.Cells[range].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
				wsd.Cells[range].Value = aData[l].Replace(EscapeString, "|");
                c = l + 1;
            }

            wsd.Column(1).Width = 27;
            wsd.Cells["A1"].Value = aData[0].Replace(EscapeString, "|").Replace("[?]", string.Empty);
            wsd.Cells["A1"].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
            wsd.Cells["A2"].Value = bData[0].Replace(EscapeString, "|").Replace("[?]", string.Empty);
            wsd.Cells["A2"].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);

            // массив данных (данные по дням)
            for (var j = 1; j < bData.Length; j++)
            {
                wsd.Column(j + 1).Width = 13;
				var range = GetExcelColumnName(j + 1) + "2";
                wsd.Cells[range].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);

				var dValue = 0.0;

                // костыль - ищем в конце параметра только букву d, если есть - то это дата (CalculateColumn событий), следовательно
                // нам нужно делать преобразование для времени (которое идет в минутах)
				if (bData[j].IndexOf("d") > 0)
				{
                    bData[j] = bData[j].Replace("d", string.Empty);
					double.TryParse(bData[j].Replace(EscapeString, "|"), NumberStyles.Float, CultureInfo.CurrentUICulture, out dValue);

					if (Convert.ToInt32(dValue/1440) >= 1)
					{
						dValue = dValue/1440;
						suffix = ", " + HtmlHelper.Resource("Reports.TimeDays");
					}
					else if (Convert.ToInt32(dValue / 60) >= 1)
					{
						dValue = dValue / 60;
						suffix = ", " + HtmlHelper.Resource("Reports.TimeHours");
					}
					else
					{
						suffix = ", " + HtmlHelper.Resource("Reports.TimeMinutes");
					}
				}
				else
				{
					double.TryParse(bData[j].Replace(EscapeString, "|"), NumberStyles.Float, CultureInfo.CurrentUICulture, out dValue); ;
                }

                wsd.Cells[range].Value = dValue;
                i = j + 1;
            }

			// suffix is shared across the loop, so A1 gets the unit of the last "d" value
			// processed.
			wsd.Cells["A1"].Value = (wsd.Cells["A1"].Value)?.ToString() + suffix;

            var chart = ws.Drawings.AddChart("ColumnStackedChart", OfficeOpenXml.Drawing.Chart.eChartType.ColumnStacked);
            chart.Title.Text = (string)wsd.Cells["A2"].Value;
            chart.SetPosition(50, 50); // тут указаны пиксели смещения области с графиком от верхнего левого угла документа
            chart.SetSize(800, 300); // тут указаны размеры области графика всего 
            // The series takes row 2 from B to column i as values and row 1 from B to column c as
            // category labels.
            chart.Series.Add(wsd.Cells["B2:" + GetExcelColumnName(i) + "2"], wsd.Cells["B1:" + GetExcelColumnName(c) + "1"]);

			var ms = new MemoryStream();
			ep.SaveAs(ms);
			RenderExcel(ms, "export");

			ms.Close();
        }

        private string GetExcelColumnName(int columnNumber)
        {
            // Converts a 1-based column number to letters in bijective base 26. For 28, modulo 1
            // gives "B" and leaves dividend 1, then modulo 0 gives "A", yielding "AB".
            int dividend = columnNumber;
            string columnName = string.Empty;

            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }
    }
}
