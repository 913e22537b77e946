/*
 * Lets permitted users run SQL text against the application's PostgreSQL database and see the rows
 * or download them as an .xlsx file. The GET page is served only when a non-system extension is
 * registered for the "sqleditor" controller, and otherwise it answers 404. A POST is matched
 * against a keyword pattern first. Text that matches is echoed back with Validation set and is
 * never executed. Other text runs through GetTable, with any exception stored in the view model,
 * or goes to ExportToExcel when the Excel button was submitted.
 */
using System;
using System.Data;
using Npgsql;
using System.Linq;
using System.Text.RegularExpressions;
using AlraNix.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure.Attributes;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace AlraNix.Mvc.MvcControllers
{
    [PermissionAuthorize]
    public class SqleditorController : Controller
    {
        /// <summary>
        /// Word boundaries stop matches inside longer names such as "updated_at". Any whole-word
        /// hit anywhere in the text counts, including inside string literals, e.g. "where note =
        /// 'set'".
        /// </summary>
        private const string ForbiddenStatementsPattern = @"\b(delete|insert|update|declare|set|execute|exec|create|alter|use|drop|merge|truncate|grant|revoke|deny|commit|rollback|begin|bulk|dbcc|backup|restore|shutdown|kill|reconfigure|into|openrowset|opendatasource|openquery)\b";

        public ActionResult Index()
        {
            using (var alraNixData = new AlraNixDataContext())
            {
                // The stored controller name is lowercased before comparing, and extensions
                // flagged System never enable the page.
                if (alraNixData.Extensions.Where(ext => ext.Controller.ToLower() == "sqleditor" && !ext.System).Select(ext => ext.Controller).Any())
                {
                    return View();
                }
                else
                {
                    throw new HttpException(404, "Not found");
                }
            }
        }
        /// <summary>
        /// NonAction keeps this public method from being routed as an action.
        /// </summary>
        [NonAction]
        public DataTable GetTable(string query)
        {
            using (var connection = new NpgsqlConnection(DataBaseHelper.GetConnectionString()))
            {
                var table = new DataTable();
                connection.Open();
                // The query runs inside a transaction that is always rolled back after the fill.
                // Any exception from the query leaves the method before the rollback line and
                // reaches the caller.
                using (var transaction = connection.BeginTransaction())
                {
                    var command = new NpgsqlCommand(query, connection, transaction);
                    NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(command);
                    adapter.Fill(table);
                    transaction.Rollback();
                }
                connection.Close();

                return table;
            }
        }
        [HttpPost]
        public ActionResult Index(string query)
        {
            // If the button was pressed but the text matches the pattern, control falls through to
            // the rejection path below.
            if (Request.Form.ContainsKey("excelbutton") && !Regex.IsMatch(query, ForbiddenStatementsPattern, RegexOptions.IgnoreCase))
            {
                return ExportToExcel(query);
            }
            var table = new SqleditorView();
            var validation = Regex.Match(query, ForbiddenStatementsPattern, RegexOptions.IgnoreCase);
            if (!validation.Success)
            {
                try
                {
                    table.DataTable = GetTable(query);
                }
                catch (Exception e)
                {
                    // The error is shown to the user in the view instead of failing the request.
                    table.Exception = e;
                }
                table.Query = query;
                return View(table);
            }
            table.Query = query;
            // Validation = true tells the view the text was rejected without being run.
            table.Validation = true;
            return View(table);
        }
        [NonAction]
        public FileContentResult ExportToExcel(string text)
        {
            // GetTable uses no controller state, so a fresh instance is enough to call it.
            var controller = new SqleditorController();
            var table = controller.GetTable(text);
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Страница1");
                // Column names become a header row in row 1, and data starts in row 2.
                sheet.Cells["A1"].LoadFromDataTable(table, true, OfficeOpenXml.Table.TableStyles.Medium2);
                // Worksheet columns are 1-based, so i tracks the DataTable column index plus one.
                int i = 1;
                foreach (var column in table.Columns)
                {
                    if (((DataColumn)column).DataType.Name == "DateTime")
                        sheet.Column(i).Style.Numberformat.Format = "mm/dd/yy h:mm:ss";
                    i++;
                }
                sheet.Cells.AutoFitColumns();

                using (var range = sheet.Cells)
                {
                    range.Style.Font.Name = "Tahoma";
                    range.Style.Font.Size = 10;
                }
                package.Workbook.Properties.Title = "Title";
                // The workbook is serialized to bytes while the package is still open and sent as
                // a download named Alranix.xlsx.
                return File(package.GetAsByteArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Alranix.xlsx");
            }
        }
    }
}
