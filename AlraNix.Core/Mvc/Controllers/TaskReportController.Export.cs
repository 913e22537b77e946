/*
 * Builds an Excel (HSSF) export of the task report and loads the lookup data its columns need.
 * EditColumns fills the task types, user fields, statuses and combo-box values before the base
 * class sets up columns. ExportTable reads the group tree, summary text and grouping settings from
 * ViewData, then calls GenerateRows. GenerateRows writes each group as a title row, a header row
 * and one row per data row, converting each cell by the column's Excel data type, and recurses
 * into child groups. Afterwards ExportTable adds the summary row, collapsible row groups and
 * merged title rows, and sends the workbook to the response.
 */
using AlraNix.Common.Enums;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.TaskGroupReport;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.Util;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using System.Web;
using static AlraNix.ResourceHelper;
using AlraNix.Mvc.Controllers;

namespace AlraNix.Mvc.Controllers
{
	partial class TaskReportController : ReportController<AlraNixDataContext, Task>
	{
		/// <summary>
		/// Loads lookups into controller members before base.EditColumns runs. Task types come with
		/// their fields and service links, and the combo-box values are limited to fields of those
		/// loaded types.
		/// </summary>
		public override void EditColumns()
		{
			var model = new AlraNixDataContext();
			TaskTypes = model.TaskTypes
				.OrderBy(stt => stt.SortOrder)
				.Include(s => s.TaskTypeFields)
				.Include(s => s.ServiceTaskTypes)
				.ToList();

			UserFields = model.UserFields
				.OrderBy(suf => suf.SortOrder)
				.ToList();
			_statuses = model.Status.ToList();

			var field_ids = (from tt in TaskTypes from ttf in tt.TaskTypeFields select ttf.Id).ToArray();
			TaskTypeComboBoxes = TaskTypeComboBox.GetActuals(model).InRange(wr => wr.TaskTypeFieldId, 2000, field_ids).ToList();
			base.EditColumns();
		}

		protected override void ExportTable(DataTable table)
		{
			// Without a prepared tree, the whole table becomes one group titled with the report
			// name and no children, so GenerateRows writes exactly one title, header and data
			// block.
			IEnumerable<TaskReportTree> groups =
				ViewData.Contains("ExcelTree")
				? (ViewData["ExcelTree"] as IEnumerable<TaskReportTree>)
				: new List<TaskReportTree> { new TaskReportTree { Data = new KeyValuePair<string, DataTable>(GetReportName(), table), Children = new List<TaskReportTree>() } };

			string info =
				ViewData.Contains("GroupSummary")
				? ViewData["GroupSummary"] as string
				: "";

			GroupColumn gc =
				ViewData.Contains("GroupColumn")
				? ViewData["GroupColumn"] as GroupColumn
				: new GroupColumn();
			
			
			HSSFWorkbook workbook = new HSSFWorkbook();

			HSSFSheet sheet = workbook.CreateSheet("TaskReport") as HSSFSheet;
			ExcelCellStyles CellStyle = new ExcelCellStyles(ref workbook);

			// A null GroupColumn from ViewData is passed on as a non-tree export.
			GenerateRows(groups, VisibleColumns, gc != null ? gc.IsTree : false, ref sheet, ref workbook, CellStyle);
			IRow SummaryRow =  sheet.CreateRow(cr);

			var cell = SummaryRow.CreateCell(0);
			cell.SetCellValue(FormatHelper.RemoveTags(info).ReproduceTags());
			cell.CellStyle = CellStyle.BoldAlegnmentLeft;
			// The remaining cells of the summary row get the same bold style so the row looks
			// uniform once it is merged below.
			for (int i = 1; i < VisibleColumns.Count(); i++)
				SummaryRow.CreateCell(i).CellStyle = CellStyle.BoldAlegnmentLeft;
			cr++;
			
			// Recording the row after the summary makes the merge loop, which works on id - 1,
			// also merge the summary row.
			HeaderRowIds.Add(cr);
			sheet.ForceFormulaRecalculation = true;
			// Each group collapses from the row after its title through its last row. For example,
			// a title at row 0, header at row 1 and data at rows 2–4 gives GroupRow(1, 4), so the
			// title stays visible when collapsed.
			foreach (var gr_row in Groups)
				sheet.GroupRow(gr_row.FromRow + 1, gr_row.ToRow);
			
			foreach (var id in HeaderRowIds)
			{
				// With fewer than two columns the merge would cover a single cell, so it is
				// skipped.
				if (VisibleColumns.Count() < 2)
					continue;
				// Merges the title row above each header across all visible columns. For example,
				// a header at row 1 with five columns merges row 0, columns 0–4.
				NPOI.SS.Util.CellRangeAddress region = new NPOI.SS.Util.CellRangeAddress(id - 1, id - 1, 0, VisibleColumns.Count() - 1);
				sheet.AddMergedRegion(region);
				sheet.GetRow(id-1).GetCell(0).CellStyle = CellStyle.BoldAlegnmentLeft;
			}

			// The workbook is fully built before writing, and the stream is closed only after
			// RenderExcel has used it.
			MemoryStream ms = new MemoryStream();
			workbook.Write(ms);
			RenderExcel(ms, "export");
			ms.Close();
		}

		/// <summary>
		/// Writes groups depth-first. Each group's rows, including those of its nested children,
		/// are added to Groups as one range for ExportTable to outline.
		/// </summary>
		public void GenerateRows(IEnumerable<TaskReportTree> groups, Column[] t_viscols, bool isTree, ref HSSFSheet sheet, ref HSSFWorkbook workbook, ExcelCellStyles CellStyle)
		{
			foreach (TaskReportTree row in groups)
			{
				var r = sheet.CreateRow(cr);
				var cell = r.CreateCell(0);
				var g = row.Data;
				cell.SetCellValue(FormatHelper.RemoveTags(g.Key).ReproduceTags());
				cell.CellStyle = CellStyle.BoldAlegnmentLeft;
				for (int i = 1; i < VisibleColumns.Count(); i++)
					r.CreateCell(i).CellStyle = CellStyle.BoldAlegnmentLeft;

				var gr = new AlraNix.Domain.TaskGroupReport.GroupRow();
				gr.FromRow = cr;
				cr++;
				var r_h = sheet.CreateRow(cr);
				HeaderRowIds.Add(cr);
				int cellnum_h = 0;
				foreach (Column column in t_viscols)
				{
					var cell_h = r_h.CreateCell(cellnum_h);
					cell_h.SetCellValue(FormatHelper.RemoveTags(column.Title).ReproduceTags());
					cell_h.CellStyle = CellStyle.Header;
					if (column.ExcelWidth > 0)
					{
						// Column widths are given in 1/256 of a character, so an ExcelWidth of 50
						// gives 5000 units, about 19.5 characters.
						sheet.SetColumnWidth(cellnum_h, column.ExcelWidth*100);
					}
					cellnum_h++;
				}
				cr++;

				
				foreach (DataRow dr in g.Value.Rows)
				{
					int cellnum = 0;
					IRow r_value = sheet.CreateRow(cr);
					foreach (Column column in t_viscols)
					{
						// A DBNull value turns into an empty string here, which the typed branches
						// below treat as zero or blank.
						string val = FormatHelper.RemoveTags(dr[column.Id].ToString()).ReproduceTags();
						var cell_value = r_value.CreateCell(cellnum);
						cell_value.CellStyle = CellStyle.Default;
						// The data type is upper-cased, so it matches the cases regardless of its
						// casing.
						switch (column.ExcelDataType.ToUpper())
						{
							case "NUMERIC":
								{
									if (val.Contains('.'))
									{
										val = val.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
									}
									cell_value.SetCellType(CellType.Numeric);
									cell_value.SetCellValue(!String.IsNullOrEmpty(val) ? Convert.ToDouble(val) : 0d);
									cell_value.CellStyle = CellStyle.Numeric;
									break;
								}
							case "ID":
								{
									cell_value.SetCellType(CellType.Numeric);
									cell_value.SetCellValue(!String.IsNullOrEmpty(val) ? Convert.ToInt32(val) : 0);
									cell_value.CellStyle = CellStyle.Int;
									break;
								}
							case "BOOLEAN":
								string yesno_val;
								if (!string.IsNullOrEmpty(column.TdId))
								{
									switch (val)
									{
										case "True":
										case "Да":
											yesno_val = AlraNix.ResourceHelper.GeneralResource("Common.Yes");
											break;
										case "False":
										case "Нет":
											yesno_val = AlraNix.ResourceHelper.GeneralResource("Common.No");
											break;
										default:
											yesno_val = val;
											break;
									}
								}
								else
								{
									switch (val)
									{
										case "True":
										case "Да":
											yesno_val = AlraNix.ResourceHelper.GeneralResource("Common.Yes");
											break;
										case "False":
										case "Нет":
											yesno_val = AlraNix.ResourceHelper.GeneralResource("Common.No");
											break;
										default:
											yesno_val = val;
											break;
									}
								}

								cell_value.SetCellValue(yesno_val);
								cell_value.CellStyle = CellStyle.Boolean;
								break;
							case "DATETIME":
								// Values that neither parser turns into a date later than
								// DateTime.MinValue are written as a single space.
								DateTime dt_val = DateTime.TryParse(val, out var dt_parsed) ? dt_parsed : FormatHelper.ToDateTime(val);
								if (dt_val > DateTime.MinValue)
								{
									cell_value.SetCellValue(dt_val);
								}
								else
								{
									cell_value.SetCellValue(" ");
								}

								cell_value.CellStyle = CellStyle.DateTime;
								break;
							case "LINK":
							{
								if (String.IsNullOrEmpty(val)) break;
								// The trailing space lets the lookahead, which needs punctuation
								// followed by whitespace, also match punctuation at the very end
								// of the text.
								val = val + " ";
								Regex valp = new Regex(@"(http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
								Regex href_match = new Regex(@"((?<![\""\>])http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);
								string repValue = valp.Replace(val, "$1");
								// Takes the first http or https URL that does not follow a quote
								// or '>'.
								string href = href_match.Match(repValue).ToString();
								if (!String.IsNullOrEmpty(href))
								{
									if (href.Length < 255)
									{
										HSSFHyperlink link = new HSSFHyperlink(HyperlinkType.Url);
										link.Address = href;
										cell_value.Hyperlink = link;
									}
									if (!String.IsNullOrEmpty(val.Replace(href, "").Trim())) 
										val = val.Replace(href, "");
								}
								cell_value.SetCellValue(val.Trim());
								// An empty href has length 0, so the link style is still applied
								// when no URL was found.
								cell_value.CellStyle = href.Length < 255
									? CellStyle.Link
									: CellStyle.Default;
								break;
							}
							case "EMAIL":
							{
								if (String.IsNullOrEmpty(val)) break;
								// The mailto: prefix makes Excel open a mail client rather than a
								// web page.
								var hyper_email = string.Format("mailto:" + val);
								HSSFHyperlink link = new HSSFHyperlink(HyperlinkType.Url);
								link.Address = hyper_email;
								cell_value.Hyperlink = link;
								cell_value.SetCellValue(val);
								cell_value.CellStyle = CellStyle.Link;
								break;
							}
							case "LINKID":
							{
								if (String.IsNullOrEmpty(val)) break;
								val = val + " ";
								Regex valp = new Regex(@"(http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))",
									RegexOptions.IgnoreCase);
								Regex href_match = new Regex(@"((?<![\""\>])http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))",
									RegexOptions.IgnoreCase);
								string repValue = valp.Replace(val, "$1");
								string href = href_match.Match(repValue).ToString();
								if (!String.IsNullOrEmpty(href))
								{
									if (href.Length < 255)
									{
										HSSFHyperlink link = new HSSFHyperlink(HyperlinkType.Url);
										link.Address = href;
										cell_value.Hyperlink = link;
									}
									if (!String.IsNullOrEmpty(val.Replace(href, "").Trim()))
										val = val.Replace(href, "");
								}

								// The text left after removing the URL is written as an integer
								// when it is one, otherwise as text.
								int id_val;
								if (int.TryParse(val, out id_val))
									cell_value.SetCellValue(id_val);
								else
									cell_value.SetCellValue(val.Trim());
								cell_value.CellStyle = href.Length < 255
									? CellStyle.LinkInt
									: CellStyle.Default;
								break;
							}
							case "WRAP":
							{
								// Truncation keeps the text under Excel's 32,767-character limit
								// for a cell.
								val = (val.Length > 32760) ? val.Substring(0, 32760) : val;
								cell_value.SetCellValue(val);
								cell_value.CellStyle = CellStyle.Wrap;
								break;
							}
							default:
								cell_value.SetCellValue(val);
								break;
						}
						cellnum++;
					}
					cr++;
				}
				
				// Children are written after the parent's data rows, so the parent's range, which
				// closes on the next line, also covers them.
				GenerateRows(row.Children, t_viscols, isTree, ref sheet, ref workbook, CellStyle);
				gr.ToRow = cr - 1;
				Groups.Add(gr);
			}
		}

		private string GetStateValue(string key)
		{
			return State[key];
		}

		private bool IsMissingGroupKey(string key)
		{
			// True only for group keys, which start with "tb_gr_", that are absent from the
			// current request's keys.
			return key.StartsWith("tb_gr_") && !RequestHelper.AllKeys(Request).Contains(key);
		}
	}
}
