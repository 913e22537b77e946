/*
 * Builds an in-memory Excel workbook from a DataTable and reads back how many rows such a workbook
 * uses. ExportTable writes a bold header row, then one row per data row (or one merged caption row
 * for grouped rows), then an optional totals row, and finally auto-fits the columns and draws
 * borders. Each cell value is converted according to its column's ExcelDataType. Columns with an
 * empty Title are skipped in every pass, and the sheet column index advances only for titled
 * columns, so the header, data, totals, autofit and border passes all stay aligned. GetRowLength
 * reopens a saved stream and returns the last used row of its first worksheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace AlraNix.Domain.Services
{
    public class NewExcelService : INewExcelService, IExcelService
    {
        #region Private methods

        /// <summary>
        /// Applies bold and no-wrap to the whole range and optionally merges it, but writes the
        /// text only into the top-left cell; pass equal corners for a single cell.
        /// </summary>
        private void FillCells(ExcelWorksheet ws, int i1, int j1, int i2, int j2, string text, bool isHeader = false, bool merge = false)
        {
            var cell = ws.Cells[i1, j1, i2, j2];
            cell.Style.Font.Bold = isHeader;
            cell.Style.WrapText = false;
            if (merge)
            {
                cell.Merge = true;
            }
            ws.Cells[i1, j1].Value = text;
        }

        #endregion Private methods

        #region Public methods

        public MemoryStream ExportTable(DataTable dt, Column[] visibleColumns, IDictionary<string, decimal> total)
        {
            var caption = "Page1";
            var stream = new MemoryStream();
            // If the table has a "grouptext" column, any row with non-blank text there becomes a
            // section caption instead of a data row.
            var grouping = dt.Columns.Contains("grouptext");

            // Width of a merged caption row: for example, five visible columns of which two have
            // no title give 3.
            var countColumns = visibleColumns.Where(s => !string.IsNullOrEmpty(s.Title)).Count();

            using (var excelPackage = new ExcelPackage())
            {
                var ws = excelPackage.Workbook.Worksheets.Add(caption);
                // i is the current sheet row, starting at the header row; after all passes it is
                // the last written row, which the border range below relies on.
                var i = 1;
                var j = 1;

                foreach (var col in visibleColumns)
                {
                    if (string.IsNullOrEmpty(col.Title))
                        continue;

                    FillCells(ws, i, j, i, j, FormatHelper.ReproduceTags(FormatHelper.RemoveTags(col.Title)), true);
                    j++;
                }

                foreach (DataRow row in dt.Rows)
                {
                    j = 1;
                    // i is incremented before each row is written, so the first data row is sheet
                    // row 2.
                    i++;

                    if (grouping && !string.IsNullOrWhiteSpace(row["grouptext"]?.ToString()))
                    {
                        // The caption spans columns 1 to countColumns in bold, and the row's other
                        // columns are not written.
                        FillCells(ws, i, 1, i, countColumns, row["grouptext"]?.ToString(), true, true);
                        continue;
                    }

                    foreach (var col in visibleColumns)
                    {
                        if (string.IsNullOrEmpty(col.Title))
                            continue;

                        // A column missing from the table or a null value leaves the cell empty
                        // but still advances j to keep later columns aligned; DBNull is not null,
                        // so it reaches the switch as an empty string.
                        if (!dt.Columns.Contains(col.Id) || row[col.Id] == null)
                        {
                            j++;
                            continue;
                        }

                        var cell = ws.Cells[i, j];

                        try
                        {
                            // HTML entities are decoded before any type conversion.
                            var value = System.Net.WebUtility.HtmlDecode(row[col.Id].ToString());

                            switch (col.ExcelDataType.ToUpper())
                            {
                                case "NUMERIC":
                                    cell.Style.Numberformat.Format = "#0.#";
                                    // Dots become commas and then all commas become dots for the
                                    // invariant parse, so "3.5" and "3,5" both give 3.5, while
                                    // "1,234.5" becomes "1.234.5", fails, and falls to the catch
                                    // below; an empty value gives 0.
                                    if (value.Contains('.'))
                                        value = value.Replace('.', ',');
                                    cell.Value = !string.IsNullOrEmpty(value) ? Convert.ToDouble(value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDouble(0);
                                    break;

                                case "ID":
                                    cell.Style.Numberformat.Format = "#0";
                                    // Convert.ToInt32 uses the current culture; a value such as
                                    // "12.5" throws and the raw row value is written by the catch.
                                    cell.Value = !string.IsNullOrEmpty(value) ? Convert.ToInt32(value) : Convert.ToInt32(0);
                                    break;

                                case "BOOLEAN":
                                    string returnValue;
                                    // Only the exact strings listed map to the localized yes/no
                                    // resources; any other text is written unchanged.
                                    switch (value)
                                    {
                                        case "True":
                                        case "Да":
                                            returnValue = ResourceHelper.GeneralResource("Common.Yes");
                                            break;
                                        case "False":
                                        case "Нет":
                                            returnValue = ResourceHelper.GeneralResource("Common.No");
                                            break;
                                        default: returnValue = value; break;
                                    }

                                    cell.Value = returnValue;
                                    break;

                                case "DATETIME":
                                    var dateTime = FormatHelper.ToDateTime(value);
                                    // Time of day is shown only when hour plus minute is non-zero:
                                    // 14:30 gives "dd.MM.yyyy HH:mm", midnight gives "dd.MM.yyyy".
                                    // Dates not later than DateTime.MinValue leave the cell empty.
                                    cell.Style.Numberformat.Format = dateTime.Hour + dateTime.Minute > 0 ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy";
                                    if (dateTime > DateTime.MinValue)
                                        cell.Value = dateTime;
                                    break;

                                case "LINKID":
                                case "LINK":
                                    if (string.IsNullOrEmpty(value))
                                        break;

                                    // The trailing space lets rUrl's lookahead, which needs a
                                    // punctuation mark followed by whitespace, match text at the
                                    // very end of the value.
                                    value += " ";
                                    Regex rUrl = new Regex(@"(http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
                                    // Matches an http or https address that is not directly
                                    // preceded by a quote or '>'.
                                    Regex rLurl = new Regex(@"((?<![\""\>])http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);

                                    var val = rUrl.Replace(value, "$1");

                                    // Only the first matching address becomes the cell's
                                    // hyperlink.
                                    string url = rLurl.Match(val).ToString();
                                    if (!string.IsNullOrEmpty(url))
                                    {
                                        if (url.Length > 0)
                                        {
                                            cell.Hyperlink = new ExcelHyperLink(url);

                                            if (!string.IsNullOrEmpty(value.Replace(url, "").Trim()))
                                            {
                                                cell.Style.Font.UnderLine = true;
                                                cell.Style.Font.Color.SetColor(System.Drawing.Color.Blue);

                                                value = value.Replace(url, "").Trim();
                                            }
                                        }
                                        // The displayed text goes through ReproduceTags, but the
                                        // int and decimal checks run on the untransformed value;
                                        // numeric-looking text is stored as a number.
                                        dynamic returnVal = FormatHelper.ReproduceTags(value.Trim());
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            // decimal.TryParse uses the current culture, and the
                                            // retry with dots turned into commas covers cultures
                                            // whose decimal separator is a comma.
                                            if (int.TryParse(value, out int myInt))
                                                returnVal = myInt;
                                            else if (decimal.TryParse(value, out decimal myDecimal) || decimal.TryParse(value.Replace('.', ','), out myDecimal))
                                                returnVal = myDecimal;
                                        }
                                        cell.Value = returnVal;
                                    }
                                    else
                                    {
                                        // With no address found, the same conversion is applied
                                        // and no hyperlink is set.
                                        dynamic returnVal = FormatHelper.ReproduceTags(value.Trim());
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            if (int.TryParse(value, out int myInt))
                                                returnVal = myInt;
                                            else if (decimal.TryParse(value, out decimal myDecimal) || decimal.TryParse(value.Replace('.', ','), out myDecimal))
                                                returnVal = myDecimal;
                                        }
                                        cell.Value = returnVal;
                                    }
                                    break;

                                case "TIME":
                                    var excelSerialNumber = FormatHelper.ToExcelSerialNumber(value);
                                    // "[h]:mm" shows total hours past 24, so a serial value of 1.5
                                    // days displays as 36:00.
                                    cell.Style.Numberformat.Format = "[h]:mm";
                                    cell.Value = excelSerialNumber;
                                    break;

                                case "TEXT":
                                    // Keeps the value as text even when it looks numeric, unlike
                                    // the default branch.
                                    cell.Value = value?.ToString() ?? "";
                                    break;

                                default:
                                    {
                                        // Tries int first, then decimal, so "42" is stored as an
                                        // int, "4.2" as a decimal, and anything else as the
                                        // string.
                                        dynamic returnVal = value;
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            if(int.TryParse(value, out int myInt))
                                                returnVal = myInt;
                                            else if (decimal.TryParse(value, out decimal myDecimal) || decimal.TryParse(value.Replace('.', ','), out myDecimal))
                                                returnVal = myDecimal;
                                        }
                                        cell.Value = returnVal;
                                        break;
                                    }
                            }
                        }
                        catch
                        {
                            // Any failed conversion, including a null ExcelDataType, writes the
                            // raw row object instead.
                            cell.Value = row[col.Id];
                        }
                        finally
                        {
                            // Runs after success or failure, so j advances exactly once per titled
                            // column.
                            if (!string.IsNullOrEmpty(col.Title))
                                j++;
                        }
                    }
                }

                // The totals row fills only titled columns marked CountTotal whose Id is a key in
                // total; the other cells stay empty.
                if (total != null)
                {
                    i++;
                    j = 1;
                    foreach (var col in visibleColumns)
                    {
                        var cell = ws.Cells[i, j];
                        if (col.CountTotal && !string.IsNullOrEmpty(col.Title) && total.ContainsKey(col.Id))
                        {
                            // Columns with Id "Hours" or "hours" go through HoursToHoursMinutes;
                            // other totals become invariant strings, for example 12.5 becomes
                            // "12.5".
                            var val = col.Id == "Hours" || col.Id == "hours" ? FormatHelper.HoursToHoursMinutes(total[col.Id]) : total[col.Id].ToString( System.Globalization.CultureInfo.InvariantCulture );
                            switch (col.ExcelDataType.ToUpper())
                            {
                                case "NUMERIC":
                                case "LINKNUMERIC":
                                    // "#0.0#" shows one or two decimals, for example 7 as 7.0 and
                                    // 3.456 as 3.46.
                                    cell.Style.Numberformat.Format = "#0.0#";
                                    if (val.Contains('.'))
                                        val = val.Replace('.', ',');
                                    cell.Value = !string.IsNullOrEmpty(val) ? Convert.ToDouble(val.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDouble(0);
                                    break;

                                case "ID":
                                case "LINKID":
                                    cell.Style.Numberformat.Format = "#0";
                                    cell.Value = !string.IsNullOrEmpty(val) ? Convert.ToInt32(val) : Convert.ToInt32(0);
                                    break;

                                default:
                                    dynamic returnVal = val;
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        if (int.TryParse(val, out int myInt))
                                            returnVal = myInt;
                                        else if (decimal.TryParse(val, out decimal myDecimal) || decimal.TryParse(val.Replace('.', ','), out myDecimal))
                                            returnVal = myDecimal;
                                    }
                                    cell.Value = returnVal;
                                    break;
                            }
                        }
                        // j advances for every titled column, even one without a total, so totals
                        // line up under their headers.
                        if (!string.IsNullOrEmpty(col.Title))
                            j++;
                    }
                }

                // Sheet columns 1 to n are auto-fitted, where n is the count of titled columns,
                // and each width is capped at 150.
                var autofitColumns = 1;
                foreach (var col in visibleColumns)
                {
                    if (string.IsNullOrEmpty(col.Title))
                        continue;

                    ws.Column(autofitColumns++).AutoFit();
                    if (ws.Column(autofitColumns - 1).Width > 150)
                    {
                        ws.Column(autofitColumns - 1).Width = 150;
                    }
                }

                // The border range covers rows 1 to i (header, data and totals) across the titled
                // columns. Wrapping is turned on only after autofit, so widths are measured on
                // unwrapped text and longer text wraps within the 150 cap. This also overrides the
                // no-wrap set on header cells.
                using (var range = ws.Cells[1, 1, i, visibleColumns.Where(s => !string.IsNullOrEmpty(s.Title)).Count()])
                {
                    range.Style.WrapText = true;
                    range.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    range.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    range.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }

                excelPackage.SaveAs(stream);
                // Rewound so the caller reads from the start; the stream is returned open and
                // belongs to the caller.
                stream.Position = 0;
            }

            return stream;
        }


        /// <summary>
        /// Rewinds the stream, loads it as a package, and returns the last used row of the first
        /// worksheet, rewinding it again afterwards. For a sheet from ExportTable this is the
        /// header row plus data rows plus any totals row. No worksheet, or any exception (such as a
        /// sheet with no Dimension), yields 0.
        /// </summary>
        public static int GetRowLength(MemoryStream ms)
        {
            int length = 0;
            try
            {
                ms.Position = 0;
                using (var excelPackage = new ExcelPackage(ms))
                {
                    length = excelPackage.Workbook.Worksheets.FirstOrDefault()?.Dimension.End.Row ?? 0;
                }
                ms.Position = 0;
            }
            catch
            { }
            return length;
        }

        #endregion Public methods

    }
}
