/*
 * Builds an analytical report over tasks, with one row per indicator (report type 1) or per group
 * entity (report type 2) and one column per time interval from the report parameters. GetQuery
 * narrows the tasks to the user's rights when a role is present. ConvertQueryToResult reads two
 * settings and turns the task query into row view models, and AfterResultPaginate pages those
 * rows. FillDataTable then walks the rows, shifts each interval from the user's time zone to
 * server local time, computes and formats indicator values, and fills the DataTable. Outside Excel
 * export it also pushes each cell through OnProgressing by row and column position, ending each
 * row with a chart button.
 */
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using System.ComponentModel.DataAnnotations;
using AlraNix.Helpers;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    public partial class AnalyticalReportService : BaseReportService<Models.Task, AnalyticalReportParam>
    {
        /// <summary>
        /// Supplies FilterTasksByUser, which GetQuery uses to restrict the task set.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Filled from the "immediatelytime" setting on every ConvertQueryToResult call; it stays 0
        /// when the setting is missing or is not an integer.
        /// </summary>
        private int immediatelyTime;
        /// <summary>
        /// Filled from the "UseExecutorsFromExpensesInReport" setting on every ConvertQueryToResult
        /// call; it stays false when the setting is missing or unparsable.
        /// </summary>
        private bool useExecutorsFromExpenses;

        private List<int> _endStatusIds;

        public AnalyticalReportService(INewExcelService excelService, ITaskService taskService) : base(excelService)
        {
            _taskService = taskService;
        }

        public override string ExcelFileName
        {
            get
            {
                return "analyticalReport.xlsx";
            }
        }

        /// <summary>
        /// Produces one DataRow per result entity, with a "Name" cell and cells
        /// "Interval0".."IntervalN". In OnProgressing calls, column 1 is the name, interval i is
        /// column i + 2, and the chart button follows the last interval. Errors are caught here:
        /// they are stored on vm.Exception and reported, not rethrown.
        /// </summary>
        protected override async Task FillDataTable(AlraNixDataContext dc, ReportViewModel<AnalyticalReportParam> vm,
            IAlraNixPrincipal principal, IQueryable query)
        {
            // Reuses an existing table if present and writes it back, so vm.TableData.Data and dt
            // are the same object.
            var dt = vm.TableData.Data ?? new DataTable();
            var d = vm.TableData.TableState;
            vm.TableData.Data = dt;

            var userTimeZoneInfo = (principal.Identity as IAlraNixIdentity).GetTimeZoneInfo();

            var visibleColumns = d.VisibleColumns;

            var p = vm.Param;

            // Pipe-separated list of column captions, passed as data-cols to the chart button. It
            // is only built for on-screen output.
            string colparams = "";
            if (!_isExcel)
            {
                foreach (DataColumn c in dt.Columns)
                {
                    // Skips captions that are null and the column named "Column1". Each kept
                    // caption ends with "|", so two columns give "A|B|".
                    if (c.Caption != null && c.ColumnName != "Column1")
                    {
                        // Pipes inside a caption are swapped for a fixed placeholder sequence, so
                        // they cannot split the list.
                        colparams += RemoveHint(c.Caption).Replace("|", "X Z X Z Z X Z X Z C A") + "|";
                    }
                }
            }

            try
            {
                switch (p.ReportType)
                {
                    case 1:
                        {
                            // Each entity is one indicator built by ReportType1ToResult; its Path
                            // is the indicator name and Tasks is the whole task query.
                            var entities = query as IQueryable<AnalyticalReportViewModel>;

                            var RowPos = 0;

                            // With zero values shown, every row appears, so the names are sent up
                            // front at positions 1..n. These match the dt.Rows.Count + 1 positions
                            // used later, because every row is then added.
                            if (vm.TokenData != null && !_isExcel)
                            {
                                if (vm.Param.WithZeroValues)
                                {
                                    foreach (var e in entities)
                                    {
                                        await OnProgressing(++RowPos, 1, e.NameXml, false);
                                    }
                                }
                            }

                            #region ForEachCycle

                            foreach (var e in entities)
                            {
                                var entity = e;

                                DataRow dr = dt.NewRow();

                                var name = entity.NameXml;

                                dr["Name"] = new ElvetixTableColumnData
                                {
                                    Value = name
                                };
                                // The interval list is recomputed for every entity.
                                var intervals = p.GetCurrentIntervals().ToList();

                                int i = 0;

                                // Row data for the chart: the name, then each interval value, each
                                // followed by "|".
                                var rowparams = RemoveHint(name) + "|";

                                // Becomes true at the first interval whose formatted value is
                                // neither blank nor "0". Until then, a row hidden by the zero
                                // filter is not sent to the client.
                                var noZeroValues = false;

                                foreach (var interval in intervals)
                                {
                                    if (!_isExcel)
                                    {
                                        if (vm.Param.WithZeroValues | noZeroValues)
                                        {
                                            await OnProgressing(dt.Rows.Count + 1, i + 2, $"<div class=\"update-loading\"></div>", false);
                                        }
                                    }
                                    var columnName = $"Interval{i}";

                                    var intervalLocalTime = interval;
                                    // Interval bounds are in the user's time zone; they are
                                    // converted to server local time when the zone ids differ,
                                    // ignoring case.
                                    if (userTimeZoneInfo != null && userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
                                    {
                                        var localStart =
                                            FormatHelper.ConvertToTimeZone(interval.Min, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                                        var localEnd =
                                            FormatHelper.ConvertToTimeZone(interval.Max, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                                        intervalLocalTime = new Interval<DateTime>(localStart, localEnd);
                                    }

                                    // Returns the raw value and an ids string; the formatter
                                    // embeds the ids in the detail link.
                                    var (value, ids) = await GetIndicatorValueByName(dc, entity.Path, entity.Tasks, intervalLocalTime);

                                    var formatter = GetIndicatorFormatterByName(entity.Path, ids, entity.Path, i.ToString(), _isExcel);
                                    var val = formatter != null ? formatter(value) : value;
                                    dr[columnName] = new ElvetixTableColumnData
                                    {
                                        Value = val
                                    };

                                    rowparams += RemoveHint(val == null ? "" : val.ToString()).Replace("|", "X Z X Z Z X Z X Z C A");

                                    // A "d" is appended after each value when "TimeFact" occurs in
                                    // the name after its first character, which marks time-based
                                    // rows in the chart data.
                                    if (name.IndexOf("TimeFact") > 0)
                                    {
                                        rowparams += "d";
                                    }
                                    rowparams += "|";

                                    if (vm.TokenData == null && !_isExcel)
                                    {
                                        break;
                                    }

                                    if (!vm.Param.WithZeroValues && !noZeroValues)
                                    {
                                        if (!string.IsNullOrWhiteSpace(val?.ToString()) && val.ToString() != "0")
                                        {

                                            noZeroValues = true;

                                            await OnProgressing(dt.Rows.Count + 1, 1, GetName(entity, _isExcel), false);

                                            for (int j = 0; j < i; j++)
                                            {
                                                await OnProgressing(dt.Rows.Count + 1, j + 2, (dr[$"Interval{j}"] as ElvetixTableColumnData).Value, false);
                                            }
                                        }
                                    }
                                    if (!_isExcel)
                                    {
                                        if (vm.Param.WithZeroValues | noZeroValues)
                                        {
                                            await OnProgressing(dt.Rows.Count + 1, i + 2, val, false);
                                        }
                                    }

                                    i++;
                                }
                                if (vm.TokenData == null && !_isExcel)
                                {
                                    break;
                                }

                                if (!_isExcel)
                                {
                                    if (vm.Param.WithZeroValues | noZeroValues)
                                    {
                                        // The chart button goes one column past the last interval
                                        // and carries the column list and this row's values,
                                        // without the trailing pipe.
                                        await OnProgressing(dt.Rows.Count + 1, i + 2, string.Format("<a class=\"button\" href='#' onclick=\"return showChart(this);\" data-cols='{0}' data-rows='{1}'><span class=\"icon-chart\" style=\"margin:0\"></span></a>", colparams, rowparams.TrimEnd('|')), false);
                                    }
                                }

                                // Rows whose values are all blank or "0" are dropped unless zero
                                // values were requested.
                                if (vm.Param.WithZeroValues | noZeroValues)
                                {
                                    dt.Rows.Add(dr);
                                }

                                await RowAdded(dc, vm, principal, entity, dr);

                            }
                            #endregion
                        }
                        break;
                    // Grouped report: each entity is a group (for example an executor) with its
                    // own task subset, built by BuildAnalyticalQueryIQNew.
                    case 2:
                        {
                            var entities = query as IQueryable<AnalyticalReportViewModel>;
                            if (entities != null)
                            {
                                // Announces the group field's localized name before any rows are
                                // produced.
                                await OnProgressing(Value: ResourceHelper.GeneralResource("Reports", p.GroupField.ToString()), Success: false);

                                var RowPos = 0;

                                if (vm.TokenData != null && !_isExcel)
                                {
                                    if (vm.Param.WithZeroValues)
                                    {
                                        foreach (var e in entities)
                                        {
                                            await OnProgressing(++RowPos, 1, GetName(e, _isExcel), false);
                                        }
                                    }
                                }

                                foreach (var en in entities)
                                {
                                    var entity = en;

                                    DataRow dr = dt.NewRow();

                                    var name = GetName(entity, _isExcel);

                                    // In this branch the names are swapped compared with case 1.
                                    // rowparams holds the display name, and name accumulates the
                                    // pipe-separated chart data.
                                    var rowparams = name;

                                    name = RemoveHint(name) + "|";

                                    dr["Name"] = new ElvetixTableColumnData
                                    {
                                        Value = rowparams
                                    };

                                    var intervals = p.GetCurrentIntervals().ToList();

                                    int i = 0;

                                    var noZeroValues = false;

                                    foreach (var interval in intervals)
                                    {
                                        if (!_isExcel)
                                        {
                                            if (vm.Param.WithZeroValues | noZeroValues)
                                            {
                                                await OnProgressing(dt.Rows.Count + 1, i + 2, $"<img src=\"/img/loading.gif\" style=\"height:16px;width:16px;\" />", false);
                                            }
                                        }

                                        var columnName = $"Interval{i}";

                                        var intervalLocalTime = interval;
                                        if (userTimeZoneInfo != null && userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
                                        {
                                            var localStart =
                                                FormatHelper.ConvertToTimeZone(interval.Min, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                                            var localEnd =
                                                FormatHelper.ConvertToTimeZone(interval.Max, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                                            intervalLocalTime = new Interval<DateTime>(localStart, localEnd);
                                        }

                                        // The indicator for every cell of a group row is the first
                                        // visible column other than "Name".
                                        Column col = visibleColumns.FirstOrDefault(x => x.Id != "Name");
                                        // When grouping by executors, the entity id is passed so
                                        // that the value is limited to that executor; other
                                        // groupings pass 0.
                                        var (value, ids) = await GetIndicatorValueByName(dc, col.Id, entity.Tasks, intervalLocalTime, vm.Param.GroupField == AnalyticalReportParam.GroupFieldEnum.Executors ? entity.Id : 0);

                                        var formatter = GetIndicatorFormatterByName(col.Id, ids, entity.Path, i.ToString(), _isExcel);
                                        var val = formatter != null ? formatter(value) : value;
                                        dr[columnName] = new ElvetixTableColumnData
                                        {
                                            Value = val
                                        };

                                        name += RemoveHint(val == null ? "" : val.ToString()).Replace("|", "X Z X Z Z X Z X Z C A");

                                        // Same "TimeFact" marker as in case 1, tested on the
                                        // display name.
                                        if (rowparams.IndexOf("TimeFact") > 0)
                                        {
                                            name += "d";
                                        }
                                        name += "|";


                                        // Same early stop as in case 1 when no token data is
                                        // present outside Excel.
                                        if (!_isExcel && vm.TokenData == null)
                                        {
                                            break;
                                        }
                                        if (!vm.Param.WithZeroValues && !noZeroValues)
                                        {
                                            if (!string.IsNullOrWhiteSpace(val?.ToString()) && val.ToString() != "0")
                                            {

                                                noZeroValues = true;

                                                await OnProgressing(dt.Rows.Count + 1, 1, GetName(entity, _isExcel), false);

                                                for (int j = 0; j < i; j++)
                                                {
                                                    await OnProgressing(dt.Rows.Count + 1, j + 2, (dr[$"Interval{j}"] as ElvetixTableColumnData).Value, false);
                                                }
                                            }
                                        }
                                        if (!_isExcel)
                                        {
                                            if (vm.Param.WithZeroValues | noZeroValues)
                                            {
                                                await OnProgressing(dt.Rows.Count + 1, i + 2, val, false);
                                            }
                                        }

                                        i++;
                                    }
                                    if (!_isExcel && vm.TokenData == null)
                                    {
                                        break;
                                    }

                                    if (!_isExcel)
                                    {
                                        if (vm.Param.WithZeroValues | noZeroValues)
                                        {
                                            await OnProgressing(dt.Rows.Count + 1, i + 2, string.Format("<a class=\"button\" href='#' onclick=\"return showChart(this);\" data-cols='{0}' data-rows='{1}'><span class=\"icon-chart\" style=\"margin:0\"></span></a>", colparams, name.TrimEnd('|')), false);
                                        }
                                    }

                                    // In this branch RowAdded runs only for rows that are actually
                                    // added.
                                    if (vm.Param.WithZeroValues | noZeroValues)
                                    {
                                        dt.Rows.Add(dr);

                                        await RowAdded(dc, vm, principal, entity, dr);
                                    }
                                }

                            }
                        }
                        break;
                    default:
                        break;
                }

                // Reached only when no exception occurred; it signals completion and passes the
                // Excel flag.
                await OnProgressing(Success: true, IsExcel: _isExcel);
            }
            catch (Exception e)
            {
                vm.Exception = e;
                await OnProgressing(Message: e.Message, exception: e);
            }
        }

        /// <summary>
        /// With the role "browsedatawithrightsinreports", tasks are filtered through the task
        /// service for the current identity; otherwise every task is queried.
        /// </summary>
        protected override IQueryable<Models.Task> GetQuery(AlraNixDataContext dc, ReportViewModel<AnalyticalReportParam> vm, IAlraNixPrincipal principal)
        {
            IQueryable<Models.Task> query = dc.Tasks.AsQueryable();

            if (principal.IsInRole("browsedatawithrightsinreports"))
            {
                query = _taskService.FilterTasksByUser(dc, query, principal.Identity as IAlraNixIdentity);
            }

            return query;
        }

        /// <summary>
        /// Loads the two settings first, so the fields hold current values before the rows are
        /// built. Report type 1 gives indicator rows, and type 2 gives grouped rows. Any other type
        /// returns the task query unchanged, and FillDataTable adds no rows for it.
        /// </summary>
        public override async Task<IQueryable> ConvertQueryToResult(AlraNixDataContext dc, ReportViewModel<AnalyticalReportParam> vm, IQueryable<Models.Task> query, IAlraNixPrincipal principal)
        {
            // A missing setting falls back to "0", and a failed TryParse also leaves 0.
            int.TryParse(await dc.Settings.Where(s => s.Key.ToLower() == "immediatelytime".ToLower()).Select(s => s.Value).FirstOrDefaultAsync() ?? "0", out immediatelyTime);

            bool.TryParse(await dc.Settings.Where(s => s.Key.ToLower() == "UseExecutorsFromExpensesInReport".ToLower()).Select(s => s.Value).FirstOrDefaultAsync() ?? "false", out useExecutorsFromExpenses);

            if (vm.Param.ReportType == 1)
            {
                return await ReportType1ToResult(dc, vm, query, principal);
            }

            if (vm.Param.ReportType == 2)
            {
                // The principal is cast to ClaimsPrincipal, so the implementation passed in must
                // derive from it.
                return await BuildAnalyticalQueryIQNew(vm.Param, vm, (System.Security.Claims.ClaimsPrincipal)principal, dc, query);
            }

            return query;
        }

        /// <summary>
        /// Task-level paging is skipped, so indicators and groups are computed over the full task
        /// set. Paging is applied to the result rows in AfterResultPaginate.
        /// </summary>
        protected override IQueryable<Models.Task> Paginate(IPagination tableData, IQueryable<Models.Task> query)
        {
            return query;
        }

        /// <summary>
        /// Counts the result rows, fixes the page number and applies Skip/Take. For example, Count
        /// 45 and PageSize 20 give PageCount 3; a requested page 5 is reset to 1, so rows 0–19 are
        /// returned.
        /// </summary>
        protected override IQueryable AfterResultPaginate(TableData tableData, IQueryable query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            tableData.Count = query.Count();

            // PageCount is only recomputed when the rows exceed one page; otherwise its incoming
            // value is kept.
            if (tableData.Count > tableData.PageSize)
            {
                tableData.PageCount = (int)Math.Ceiling((double)tableData.Count / (double)tableData.PageSize);
            }

            // Any page outside 1..PageCount falls back to the first page.
            if (tableData.Page > tableData.PageCount || tableData.Page <= 0)
            {
                tableData.Page = 1;
            }

            // A PageSize of 0 or less returns all rows.
            if (tableData.PageSize > 0)
            {
                query = query.Skip((tableData.Page - 1) * tableData.PageSize).Take(tableData.PageSize);
            }

            return query;
        }

        /// <summary>
        /// Makes one row per visible column except "Name". Each column id becomes the indicator
        /// Path, and every row shares the same task query. For example, visible columns Name,
        /// CompletedOnTime and ReOpen give two rows.
        /// </summary>
        private async Task<IQueryable> ReportType1ToResult(AlraNixDataContext dc, ReportViewModel<AnalyticalReportParam> vm, IQueryable<Models.Task> query, IAlraNixPrincipal principal)
        {
            List<AnalyticalReportViewModel> list = new List<AnalyticalReportViewModel>();
            foreach (Column col in vm.TableData.TableState.VisibleColumns.Where(s => s.Id != "Name"))
            {
                list.Add(new AnalyticalReportViewModel()
                {
                    NameXml = _isExcel ? RemoveHint(col.Title) : col.Title,
                    Path = col.Id,
                    Tasks = query,
                });
            }
            return list.AsQueryable();
        }

        /// <summary>
        /// Depth-first ordering. The items at level lvl whose Path starts with parentPath are
        /// sorted by Name, and each one is followed by its descendants. For example, A (level 1,
        /// path "01"), C (level 1, path "02") and B (level 2, path "0101") come out as A, B, C.
        /// </summary>
        private List<AnalyticalReportViewModel> SortByNameAndLevel(List<AnalyticalReportViewModel> lst, int lvl, string parentPath = null)
        {
            var end = new List<AnalyticalReportViewModel>();

            foreach (var e in lst.Where(s => s.Level == lvl && (parentPath == null || s.Path.StartsWith(parentPath))).OrderBy(s => s.Name))
            {
                end.Add(e);

                end.AddRange(SortByNameAndLevel(lst, lvl + 1, e.Path));
            }

            return end;
        }

        /// <summary>
        /// Picks a formatter by indicator name. The four time indicators get timeFormatter, the
        /// listed count indicators get linkedNumberFormatter, and any other name gets
        /// numberFormatter. A null raw value gives null in every case. The ids, path and colId end
        /// up in a hidden input next to the link, which getReportDetalization reads.
        /// </summary>
        private static Func<object, object> GetIndicatorFormatterByName(string indicatorName, string ids, string path, string colId, bool isExcel)
        {
            Func<object, object> timeFormatter = (object rawobject) =>
            {
                if (rawobject == null)
                {
                    return null;
                }
                // The raw time value is converted to Int64 and passed to TimeFormatter. Outside
                // Excel the result is wrapped in a detail link.
                var value = Convert.ToInt64(rawobject);

                var formated = TimeFormatter(value);

                return string.Format((isExcel ? "{0}" : "<a href=\"#\" onclick=\"getReportDetalization(this); return false;\">{0}</a><input class=\"ids\" type=\"hidden\" value='" + ids + "'" + (path != null ? " path='" + path + "'" : "") + (colId != null ? " i='" + colId + "'" : "") + ">"), formated);
            };

            Func<object, object> numberFormatter = (object rawobject) =>
            {
                if (rawobject == null)
                {
                    return null;
                }
                var value = Convert.ToDecimal(rawobject);

                // Rounds to two decimals using the default banker's rounding; "G29" then drops
                // trailing zeros. For example, 12.345 becomes "12.34" and 3.10 becomes "3.1".
                var num = Math.Round(value, 2);

                return num.ToString("G29");
            };

            Func<object, object> linkedNumberFormatter = (object rawobject) =>
            {
                if (rawobject == null)
                {
                    return null;
                }
                var value = Convert.ToDecimal(rawobject);

                var num = Math.Round(value, 2);

                var urlFormat = "<a href=\"#\" onclick=\"getReportDetalization(this); return false;\">{0}</a><input class=\"ids\" type=\"hidden\" value='" + ids + "'" + (path != null ? " path='" + path + "'" : "") + (colId != null ? " i='" + colId + "'" : "") + ">";

                // Only positive values get a link, and only outside Excel; zero or negative values
                // come back as plain text such as "0".
                return (num > 0) ? string.Format((isExcel ? "{0}" : urlFormat), num.ToString("G29")) : num.ToString("G29");
            };

            var timeindicators = new List<string>()
            {
                "ClearResolutionTimeFact",
                "ClientReactionTimeFact",
                "ResolutionTimeFact",
                "AverageTimeFact"
            };

            var numindicators = new List<string>()
            {
                "CompletedOnTime",
                "CompletedOnTimePercent",
                "CompletedImmediately",
                "ReactionInTimePercent",
                "OverdueCount",
                "TotalExecuted",
                "ClosedSuccessfully",
                "OverdueReaction",
                "OverdueExecution",
                "NewTasksCount",
                "AverageEvaluation",
                "ReOpen",
                "ReOpenPercent",
                "QualityOfService",
                "ITIL",
                "StatusChange"
            };

            // Names found in neither list, such as a custom column id, fall back to plain rounded
            // numbers without a link.
            return timeindicators.Contains(indicatorName) ? timeFormatter : numindicators.Contains(indicatorName) ? linkedNumberFormatter : numberFormatter;
        }
    }
}
