using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Task = System.Threading.Tasks.Task;
using AlraNix.Domain.Models;
using OfficeOpenXml;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The MVC executor, service and analytical reports on three tasks of one new service.</summary>
    [Collection("web")]
    public class MvcReportsTests
    {
        private readonly WebFixture web;

        public MvcReportsTests(WebFixture web) => this.web = web;

        /// <summary>A new service with the standard task type and three tasks in it (two New, one In progress with 1:30 of
        /// expenses at rate 100), made through the task card; returns the service and the tasks' common name part.</summary>
        private async Task<(Service service, string mark)> ThreeTasks(HttpClient c)
        {
            var mark = "rep" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var service = new Service { NameXml = new XElement("Language", new XElement("En", "Service " + mark)), FullName = "Service " + mark, BreadCrumbs = "", IsPublic = true, DefaultPriorityId = 2 };
            using (var dc = new AlraNixDataContext())
            {
                dc.Services.Add(service);
                dc.SaveChanges();
                dc.ServiceTaskTypes.Add(new ServiceTaskType { ServiceId = service.Id, TaskTypeId = 1 });
                dc.ServiceCompanies.Add(new ServiceCompany { ServiceId = service.Id, CompanyId = 1 });
                dc.SaveChanges();
            }
            var ids = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                var r = await Card(c, 0, service.Id, "Name", mark + " " + i);
                Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
                ids.Add(int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"View/(\d+)").Groups[1].Value));
            }
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            await Card(c, ids[2], service.Id, "StatusId", "2", "AddExpenses.UserId", "1", "AddExpenses.Minutes", "90", "AddExpenses.Rate", "100", "AddExpenses.Date", today);
            using (var dc = new AlraNixDataContext())
                Assert.Equal(2, dc.Tasks.Find(ids[2])!.StatusId);
            return (service, mark);
        }

        /// <summary>Saves the task card of task id (0: a new one of the service) with the given fields.</summary>
        private static Task<HttpResponseMessage> Card(HttpClient c, int id, int serviceId, params string[] kv)
        {
            var fields = new Dictionary<string, string> { ["ServiceId"] = serviceId.ToString() };
            for (var i = 0; i < kv.Length; i += 2)
                fields[kv[i]] = kv[i + 1];
            return PageForms.SaveTask(c, id, fields, null, id == 0 ? $"/Task/Create?serviceId={serviceId}&typeId=1" : null);
        }

        /// <summary>Opens the report page, sends its form (with the overrides) to the Excel button and returns the sheet's rows
        /// (a linked cell as its link and its text).</summary>
        private static async Task<List<string[]>> Excel(HttpClient c, string report, params string[] kv)
        {
            var ws = await Sheet(c, report, kv);
            return Enumerable.Range(1, ws.Dimension.End.Row).Select(r => Enumerable.Range(1, ws.Dimension.End.Column).Select(col => ws.Cells[r, col])
                .Select(x => x.Hyperlink == null ? x.Text : x.Hyperlink.OriginalString + " " + x.Text).ToArray()).ToList();
        }

        /// <summary>The sheet the report page's Excel button gives for its form (with the overrides).</summary>
        private static async Task<ExcelWorksheet> Sheet(HttpClient c, string report, params string[] kv)
        {
            var page = await c.GetStringAsync($"/{report}/Index");
            var form = PageForms.FieldsOf(page, kv);
            var query = string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? "")));
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/{report}/ExcelToken?{query}")).StatusCode);
            var token = form.Single(f => f.Key == "tokenreport").Value;
            HttpResponseMessage excel = null;
            for (var i = 0; i < 50 && excel?.StatusCode != HttpStatusCode.OK; i++, await Task.Delay(200))
                excel = await c.GetAsync($"/{report}/Excel?tokenreport={token}");
            return new ExcelPackage(new MemoryStream(await excel!.Content.ReadAsByteArrayAsync())).Workbook.Worksheets.First();
        }

        /// <summary>The row that holds the given name, as header title → cell text (a drill-down cell ends in its count
        /// after its link: "{site}/redirect.htm?page={task list link} {count}").</summary>
        private static Dictionary<string, string> Row(List<string[]> rows, string name)
        {
            var row = rows.Single(r => r.Any(x => x.Trim() == name));
            return rows[0].Select((h, i) => (h, i)).GroupBy(x => x.h).ToDictionary(g => g.Key, g => row[g.First().i]);
        }

        private static string Count(string cell) => cell.Split(' ')[^1];

        /// <summary>Opens the report page, sends its form (with the overrides) and returns the page and the cells that then
        /// arrive over the page's /pushnotify hub for the form's token (SignalR long polling), as the page's script gets them.</summary>
        private static async Task<(string page, List<string> cells)> Screen(HttpClient c, string report, params string[] kv)
        {
            var page = await c.GetStringAsync($"/{report}/Index");
            var form = PageForms.FieldsOf(page, kv);
            var token = form.Single(f => f.Key == "tokenreport").Value;
            await c.GetStringAsync($"/{report}/Index?" + string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? ""))));
            var negotiate = await (await c.PostAsync($"/pushnotify/negotiate?tokenreport={token}&negotiateVersion=1", null)).Content.ReadAsStringAsync();
            var hub = $"/pushnotify?tokenreport={token}&id=" + Uri.EscapeDataString(JsonDocument.Parse(negotiate).RootElement.GetProperty("connectionToken").GetString()!);
            await c.PostAsync(hub, new StringContent("{\"protocol\":\"json\",\"version\":1}\u001e"));
            await c.GetStringAsync(hub);
            await c.GetStringAsync($"/{report}/ContinueByToken?tokenreport={token}");
            var cells = new List<string>();
            for (var i = 0; i < 100 && !cells.Contains(null); i++)
                foreach (var m in (await c.GetStringAsync(hub)).Split('\u001e', StringSplitOptions.RemoveEmptyEntries).Select(m => JsonDocument.Parse(m).RootElement).Where(m => m.TryGetProperty("target", out var t) && t.GetString() == "updatetabledata"))
                {
                    var a = m.GetProperty("arguments")[0];
                    Assert.Equal(JsonValueKind.Null, a.GetProperty("message").ValueKind);
                    cells.Add(a.GetProperty("success").GetBoolean() ? null : a.GetProperty("value").ToString());
                }
            // The page's Reset link clears the filter the report saved (its .ivp page reads the same state).
            await c.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]*)\">Reset</a>").Groups[1].Value));
            return (page, cells);
        }

        [Fact]
        public async Task ExecutorServiceAndAnalyticalReportsShowTheirNamesAndIndicators()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            var executor = Row(await Excel(c, "ExecutorReport", "fttname", "1", "fltname", mark), "Administrator");
            Assert.Equal(("2", "1", "3"), (Count(executor["New"]), Count(executor["In progress"]), Count(executor["Total big"])));
            var byService = Row(await Excel(c, "ServiceReport", "fttname", "1", "fltname", mark), "Service " + mark);
            Assert.Equal(("2", "1", "3"), (Count(byService["New"]), Count(byService["In progress"]), Count(byService["Total big"])));

            var page = await c.GetStringAsync("/AnalyticalReport/Index");
            Assert.Contains("<option value=\"Executors\"", page);
            Assert.Contains("<option value=\"Days\"", page);
            var indicators = await Excel(c, "AnalyticalReport", "fttname", "1", "fltname", mark, "tb_period_type", "Days", "tb_report_type", "1");
            Assert.Equal(4, indicators[0].Length); // the indicator and three days
            Assert.Equal("3", Row(indicators, "New tasks")[indicators[0][3]]);
            var screen = await c.GetStringAsync("/AnalyticalReport/Index?" + string.Join("&", PageForms.FieldsOf(page, "tb_period_type", "Days", "tb_report_type", "1").Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? ""))));
            Assert.Equal(indicators[0], Regex.Matches(screen, "<th>(.*?)</th>").Select(m => m.Groups[1].Value).Take(4)); // the screen's header, too: the indicator, then the three days
            var byExecutor = await Excel(c, "AnalyticalReport", "fttname", "1", "fltname", mark, "tb_period_type", "Days", "tb_report_type", "2", "tb_groupfield", "Executors");
            Assert.Equal("3", Row(byExecutor, "Administrator")[byExecutor[0][3]]);
            var byServiceTree = await Excel(c, "AnalyticalReport", "fttname", "1", "fltname", mark, "tb_period_type", "Days", "tb_report_type", "2", "tb_groupfield", "Services");
            Assert.Equal("3", Row(byServiceTree, "Service " + mark)[byServiceTree[0][3]]); // service paths are "1|5|"
        }

        [Fact]
        public async Task ServiceReportSumsTheServiceExpensesAndLinksToItsTasks()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            var rows = await Excel(c, "ServiceReport", "fttname", "1", "fltname", mark);
            var row = Row(rows, "Service " + mark);
            Assert.Equal(("01:30", "150"), (row["Hours"], row["Budget"]));
            Assert.Equal("2", Count(row["New"]));
            Assert.Contains($"fltmanual%3D%28ServiceId%3D%3D{service.Id}%29", row["New"]); // the drill-down link lists the service's tasks
        }

        [Fact]
        public async Task ServiceReportTotalsTheAverageEvaluationAsTheMeanOfItsServices()
        {
            var c = await web.SignedIn();
            var mark = "eva" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var dc = new AlraNixDataContext())
            {
                // Three top-level services, each with a closed task rated Bad (1), Fair (2) and Excellent (4).
                foreach (var evaluation in new[] { 1, 2, 4 })
                    dc.Tasks.Add(new Domain.Models.Task { Name = mark, CreatorId = 1, PriorityId = 1, StatusId = 5, TypeId = 1, Created = DateTime.Now, Closed = DateTime.Now, Version = 1, EvaluationId = evaluation,
                        Service = new Service { NameXml = new XElement("Language", new XElement("En", "Service " + mark + evaluation)), FullName = "Service " + mark + evaluation, BreadCrumbs = "", IsPublic = true, DefaultPriorityId = 2 } });
                dc.SaveChanges();
            }
            var rows = await Excel(c, "ServiceReport", "fttname", "1", "fltname", mark);
            Assert.Equal("2.33", rows[^1][Array.IndexOf(rows[0], "Average evaluation")]);
        }

        [Fact]
        public async Task AnalyticalReportRatesItilAndQualityOfServiceByTheTasksClosedInEachDay()
        {
            var c = await web.SignedIn();
            var mark = "itl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var dc = new AlraNixDataContext())
            {
                // Closed yesterday after 4 hours and today after 1 hour; the seeded target of both indicators is 8 hours.
                foreach (var (closed, minutes) in new[] { (DateTime.Today.AddHours(-12), 240), (DateTime.Now, 60) })
                    dc.Tasks.Add(new Domain.Models.Task { Name = mark, CreatorId = 1, PriorityId = 1, StatusId = 5, ServiceId = 1, TypeId = 1, Created = closed.AddMinutes(-minutes),
                        Opened = closed.AddMinutes(-minutes), Closed = closed, ResolutionTimeFact = minutes, ReactionTimeFact = minutes, Version = 1 });
                dc.SaveChanges();
            }
            var rows = await Excel(c, "AnalyticalReport", "fttname", "1", "fltname", mark, "tb_period_type", "Days", "tb_report_type", "1");
            var (itil, quality) = (Row(rows, "ITIL"), Row(rows, "Quality of service"));
            Assert.Equal(new[] { "50", "87.5", "50", "12.5" }, new[] { itil[rows[0][2]], itil[rows[0][3]], quality[rows[0][2]], quality[rows[0][3]] });
        }

        [Fact]
        public async Task ServiceReportLinksCarryTheCreatedDateAsAUserWestOfTheServerTypedIt()
        {
            var c = await web.SignedIn();
            var (_, mark) = await ThreeTasks(c);
            void Zone(string zone)
            {
                using var dc = new AlraNixDataContext();
                dc.Users.Single(u => u.Login == "admin").TimeZone = zone;
                dc.SaveChanges();
            }
            Zone("America/New_York");
            try
            {
                // The zone is taken at sign-in.
                c = await web.SignedIn();
                var rows = await Excel(c, "ServiceReport", "fttname", "1", "fltname", mark, "fttcreated", "2", "flt1created", "01.03.2024");
                Assert.Contains("flt1created%3D" + Uri.EscapeDataString("03/01/2024 00:00"), Row(rows, "Service " + mark)["New"]);
            }
            finally
            {
                Zone(null);
            }
        }

        [Fact]
        public async Task ACountInEachMvcReportListsExactlyItsTasks()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            foreach (var report in new[] { new[] { "ExecutorReport" }, new[] { "ServiceReport" }, new[] { "AnalyticalReport", "tb_period_type", "Days", "tb_report_type", "1" } })
            {
                var (page, cells) = await Screen(c, report[0], new[] { "fttname", "1", "fltname", mark }.Concat(report.Skip(1)).ToArray());
                // A count's link calls getReportDetalization, which puts the ids input after it into the page's detalization form.
                Assert.Contains("function getReportDetalization(a)", page);
                var count = cells.Select(v => Regex.Match(v ?? "", "getReportDetalization\\(this\\); return false;\">(\\d+)</a><input class=\"ids\" type=\"hidden\" value=[\"']([^\"']*)")).First(m => m.Success);
                var form = Regex.Match(page, "<form id=\"detalization\"[^>]*>.*?</form>").Value;
                var fields = PageForms.BrowserFields(form).Select(f => f.Item1 == "tb_taskIds" ? (f.Item1, count.Groups[2].Value) : f).ToArray();
                var list = await (await c.PostAsync(PageForms.Attr(form, "action"), PageForms.Form(fields))).Content.ReadAsStringAsync();
                var listed = Regex.Matches(list, "href=\"Task/view/(\\d+)\"").Select(m => m.Groups[1].Value).Distinct().OrderBy(x => x).ToList();
                Assert.Equal(count.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().OrderBy(x => x), listed);
                Assert.Equal(int.Parse(count.Groups[1].Value), listed.Count);
                using var dc = new AlraNixDataContext();
                Assert.All(listed, id => Assert.Equal(service.Id, dc.Tasks.Find(int.Parse(id))!.ServiceId));
            }
        }

        [Fact]
        public async Task StatusColumnHeadersReadTheStatusNameInQuotes()
        {
            var c = await web.SignedIn();
            foreach (var report in new[] { "ExecutorReport", "ServiceReport" })
            {
                var headers = Regex.Matches(await c.GetStringAsync($"/{report}/Index"), "<th>(.*?)</th>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value));
                Assert.Contains("Number of requests in status \"New\".", headers);
            }
        }

        [Fact]
        public async Task AFilterValueWithQuotesAndAnglesShowsAsTypedOnTheReportForm()
        {
            var c = await web.SignedIn();
            var typed = "24\" <monitor> & stand";
            var form = PageForms.FieldsOf(await c.GetStringAsync("/ExecutorReport/Index"), "fttname", "1", "fltname", typed);
            var page = await c.GetStringAsync("/ExecutorReport/Index?" + string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? ""))));
            await c.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]*)\">Reset</a>").Groups[1].Value));
            Assert.Equal(typed, PageForms.Val(page, "fltname"));
        }

        [Fact]
        public async Task TheReportsCoverTheDatesAndPeriodsChosenOnTheirForm()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            string Day(int d) => DateTime.Today.AddDays(d).ToString("yyyy-MM-dd");
            foreach (var report in new[] { "AnalyticalReport", "ExecutorReport" })
                Assert.Superset(new HashSet<string> { "tb_period_type", "tb_startdate", "tb_enddate", "tb_quantity", "tb_startreportdate" }, PageForms.FieldsOf(await c.GetStringAsync($"/{report}/Index")).Select(f => f.Key).ToHashSet());
            var days = await Excel(c, "AnalyticalReport", "fttname", "1", "fltname", mark, "tb_period_type", "Days", "tb_report_type", "1", "tb_quantity", "5", "tb_startreportdate", Day(1));
            Assert.Equal(6, days[0].Length); // the indicator and the five days up to tomorrow
            Assert.Equal(("3", "0"), (Row(days, "New tasks")[days[0][4]], Row(days, "New tasks")[days[0][5]])); // today's tasks, none tomorrow
            var period = await Excel(c, "ExecutorReport", "fttname", "1", "fltname", mark, "tb_period_type", "Period", "tb_startdate", Day(-1), "tb_enddate", Day(0));
            Assert.Equal("3", Count(Row(period, "Administrator")["Total big"]));
            var before = await Excel(c, "ExecutorReport", "fttname", "1", "fltname", mark, "tb_period_type", "Period", "tb_startdate", Day(-3), "tb_enddate", Day(-1));
            Assert.DoesNotContain(before, r => r.Any(x => x.Trim() == "Administrator") && Count(Row(before, "Administrator")["Total big"]) == "3");
        }

        [Fact]
        public async Task StatusChangeReportByMonthsOpensWithTheLastPeriodDateLeftEmpty()
        {
            var c = await web.SignedIn();
            await ThreeTasks(c);
            var page = await c.GetStringAsync("/choosereport.ivp/list");
            page = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(statuschangereport.ivp/list)\"").Groups[1].Value);
            var columns = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(statuschangereport.ivp/loadcolumns)\"").Groups[1].Value);
            var fields = PageForms.BrowserFields(columns).Select(f => f.Item1 == "tb_period_type" ? (f.Item1, "Months") : f.Item1 == "tb_startreportdate" ? (f.Item1, "") : f);
            var r = await c.GetAsync("/statuschangereport.ivp/list?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Contains("<table", await r.Content.ReadAsStringAsync());
        }

        /// <summary>The .ivp report reached from the reports menu: its Filter page's Reset link, then the page's choices (if
        /// any), then the Filter page's Apply with "Name contains mark".</summary>
        private static async Task<string> IvpReport(HttpClient c, string report, string mark, Func<string, Task> choose = null)
        {
            var menu = await c.GetStringAsync("/choosereport.ivp/list");
            var page = await c.GetStringAsync("/" + Regex.Match(menu, $"href=\"({report}.ivp/list)\"").Groups[1].Value);
            var filterUrl = "/" + Regex.Match(page, $"href=\"({report}.ivp/loadfilter)\"").Groups[1].Value;
            page = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync(filterUrl), $"href=\"({report}.ivp/list\\?reset=true)\"").Groups[1].Value);
            if (choose != null)
                await choose(page);
            var filter = await c.GetStringAsync(filterUrl);
            var action = $"{report}.ivp/list";
            var fields = PageForms.BrowserFields(filter, action).Select(f => f.Item1 == "fttname" ? (f.Item1, "1") : f.Item1 == "fltname" ? (f.Item1, mark) : f);
            return await c.GetStringAsync("/" + action + "?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2 ?? ""))));
        }

        /// <summary>Sends the report's Columns page form as it is (the status change and status time spent reports choose
        /// their grouping and period there).</summary>
        private static Func<string, Task> ApplyColumns(HttpClient c, string report) => async page =>
        {
            var columns = await c.GetStringAsync("/" + Regex.Match(page, $"href=\"({report}.ivp/loadcolumns)\"").Groups[1].Value);
            await c.GetStringAsync($"/{report}.ivp/list?" + string.Join("&", PageForms.BrowserFields(columns).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
        };

        [Fact]
        public async Task IvpReportsListTheirRowsFromTheirFilterAndARowOpensItsTask()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            var tasks = await IvpReport(c, "taskreport", mark);
            var open = Regex.Matches(tasks, "href=\"(taskreport.ivp/view/\\d+)\">Open</a>").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(3, open.Count);
            var r = await c.GetAsync("/" + open[0]);
            while (r.StatusCode == HttpStatusCode.Redirect)
                r = await c.GetAsync(r.Headers.Location);
            Assert.Matches("/Task/View/\\d+$", r.RequestMessage!.RequestUri!.AbsolutePath);
            var task = await r.Content.ReadAsStringAsync();
            Assert.Contains(Regex.Match(tasks, Regex.Escape(open[0]) + "\">Open</a>.*?<td>(" + mark + " \\d)</td>", RegexOptions.Singleline).Groups[1].Value, task);
            Assert.DoesNotContain("Create</a>", tasks);
            int id;
            using (var dc = new AlraNixDataContext())
                id = dc.Tasks.Single(t => t.Name == mark + " 2").Id;
            var expenses = await IvpReport(c, "taskexpensesreport", mark);
            Assert.Matches($"<td>{mark} 2</td>\\s*<td>Administrator</td>\\s*<td>[^<]*</td>\\s*<td>1:30</td>", expenses);
            r = await c.GetAsync("/" + Regex.Match(expenses, "href=\"(taskexpensesreport.ivp/view/[^\"]*)\">Open</a>").Groups[1].Value);
            while (r.StatusCode == HttpStatusCode.Redirect)
                r = await c.GetAsync(r.Headers.Location);
            Assert.EndsWith($"/Task/View/{id}", r.RequestMessage!.RequestUri!.AbsolutePath);
            var spent = await IvpReport(c, "statustimespentreport", mark, ApplyColumns(c, "statustimespentreport"));
            Assert.Contains("Administrator</a></td>", spent); // the executor's row, then its task's
            Assert.Contains($"<td><a id='taskid_{id}' href='Task/View/{id}'>{id}</a></td>", spent);
            using (var dc = new AlraNixDataContext())
            {
                var category = dc.Categories.Add(new Category { NameXml = new XElement("Language", new XElement("En", "Category " + mark)) }).Entity;
                dc.SaveChanges();
                category.Path = $"{category.Id}|";
                dc.TaskCategories.Add(new TaskCategory { TaskId = id, CategoryId = category.Id });
                dc.SaveChanges();
            }
            var categories = await IvpReport(c, "categoryreport", mark);
            r = await c.GetAsync("/" + Regex.Match(categories, "href=\"(categoryreport.ivp/view/\\d+)\">Open</a>").Groups[1].Value);
            while (r.StatusCode == HttpStatusCode.Redirect)
                r = await c.GetAsync(r.Headers.Location);
            Assert.Contains("Category " + mark, await r.Content.ReadAsStringAsync());

            // Status changes count on services with an executor, when made by a substitute of the service (the administrator here).
            using (var dc = new AlraNixDataContext())
            {
                var substitute = dc.Roles.FirstOrDefault(x => x.TypeId == 4) ?? dc.Roles.Add(new Role { TypeId = 4, SortOrder = 9, NameXml = new XElement("Language", new XElement("En", "Substitute")) }).Entity;
                dc.SaveChanges();
                dc.ServiceUsers.Add(new ServiceUser { ServiceId = service.Id, UserId = 1, RoleId = substitute.Id, DirectLink = true });
                dc.ServiceUsers.Add(new ServiceUser { ServiceId = service.Id, User = dc.Users.OrderBy(u => u.Id).FirstOrDefault(u => u.Id != 1) ?? new User { Name = "E" + mark, Login = "e" + mark, RoleId = 3, CompanyId = 1 }, RoleId = 1, DirectLink = true });
                dc.SaveChanges();
            }
            var changes = await IvpReport(c, "statuschangereport", mark, ApplyColumns(c, "statuschangereport"));
            Assert.Matches($"<td>New -> In progress</td>(\\s*<td>0</td>)*\\s*<td><a [^>]*>1</a><input class=\"ids\" type=\"hidden\" value=',{id}'", changes);
            // Its count lists its task through the page's getReportDetalization form, as in the MVC reports.
            Assert.Contains("function getReportDetalization(a)", changes);
            var detalization = Regex.Match(changes, "<form id=\"detalization\"[^>]*>.*?</form>", RegexOptions.Singleline).Value;
            var fields = PageForms.BrowserFields(detalization).Select(f => f.Item1 == "tb_taskIds" ? (f.Item1, "," + id) : f).ToArray();
            var listed = await (await c.PostAsync("/" + PageForms.Attr(detalization, "action"), PageForms.Form(fields))).Content.ReadAsStringAsync();
            Assert.Equal(new[] { id.ToString() }, Regex.Matches(listed, "href=\"Task/view/(\\d+)\"").Select(m => m.Groups[1].Value).Distinct());
            LeaveSeat(service.Id);

            var q = new Questionnaire { NameXml = new XElement("Language", new XElement("En", "Questionnaire " + mark)), MinimalMark = 0 };
            var answer = new QuestionnaireAnswer { Mark = 5, AnswerXml = new XElement("Language", new XElement("En", "Good")), QuestionnaireQuestion = new QuestionnaireQuestion { Questionnaire = q, QuestionXml = new XElement("Language", new XElement("En", "Question " + mark)) } };
            using (var dc = new AlraNixDataContext())
            {
                dc.QuestionnaireAnswers.Add(answer);
                dc.SaveChanges();
                dc.TaskQuestionnaireAnswers.Add(new TaskQuestionnaireAnswer { TaskId = id, AnswerId = answer.Id });
                dc.SaveChanges();
            }
            foreach (var (report, shows, opens) in new[] { ("questionnairetaskreport", $"<td>{mark} 2</td>", mark + " 2"), ("questionnairegeneralreport", $"<td>Question {mark}</td>", "Question " + mark) })
            {
                // The report's page links to its questionnaire choice, whose form runs the report for the chosen questionnaire.
                var rows = await IvpReport(c, report, mark, async page =>
                {
                    var choice = await c.GetStringAsync("/" + Regex.Match(page, $"href=\"({report}.ivp/loadquestionnaire)\"").Groups[1].Value);
                    Assert.Contains($"<option value=\"{q.Id}\"", choice);
                    var chosen = PageForms.BrowserFields(choice).Select(f => f.Item1 == "tb_questionnaire_field" ? (f.Item1, q.Id.ToString()) : f);
                    await c.GetStringAsync($"/{report}.ivp/list?" + string.Join("&", chosen.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
                });
                Assert.Contains(shows, rows);
                r = await c.GetAsync("/" + Regex.Match(rows, $"href=\"({report}.ivp/view/\\d+)\">Open</a>").Groups[1].Value);
                while (r.StatusCode == HttpStatusCode.Redirect)
                    r = await c.GetAsync(r.Headers.Location);
                Assert.Contains(opens, await r.Content.ReadAsStringAsync()); // the task, or the question's questionnaire
            }
        }

        [Fact]
        public async Task CategoryReportListsTheParentOfACategoryItCounts()
        {
            var c = await web.SignedIn();
            var (_, mark) = await ThreeTasks(c);
            using (var dc = new AlraNixDataContext())
            {
                var parent = dc.Categories.Add(new Category { NameXml = new XElement("Language", new XElement("En", "Parent " + mark)) }).Entity;
                dc.SaveChanges();
                var child = dc.Categories.Add(new Category { ParentId = parent.Id, NameXml = new XElement("Language", new XElement("En", "Child " + mark)) }).Entity;
                dc.SaveChanges();
                dc.TaskCategories.Add(new TaskCategory { TaskId = dc.Tasks.Single(t => t.Name == mark + " 0").Id, CategoryId = child.Id });
                dc.SaveChanges();
            }
            var categories = await IvpReport(c, "categoryreport", mark);
            Assert.Contains("Child " + mark, categories);
            Assert.Contains("Parent " + mark, categories);
        }

        [Fact]
        public async Task ReactionInTimeColumnAloneCountsTheResolvedTasks()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            int id;
            using (var dc = new AlraNixDataContext())
                id = dc.Tasks.Single(t => t.Name == mark + " 0").Id;
            await Card(c, id, service.Id, "StatusId", "4");
            // The Columns page with only the reaction-in-time percent ticked.
            var report = await IvpReport(c, "creatorreport", mark, async page =>
            {
                var columns = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(creatorreport.ivp/loadcolumns)\"").Groups[1].Value);
                Assert.Contains("value=\"reactionintimepercent\"", columns);
                var fields = PageForms.BrowserFields(columns).Where(f => f.Item1 != "tb_columns" || f.Item2 == "Name").Append(("tb_columns", "reactionintimepercent"));
                await c.GetStringAsync("/creatorreport.ivp/list?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            });
            Assert.Contains("100%", report); // one resolved task, reacted to in time
        }

        [Fact]
        public async Task TaskReportExcelHoldsTheStatusPriorityAndServiceNames()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            var page = await IvpReport(c, "taskreport", mark);
            var screen = Regex.Matches(Regex.Match(page, $"<tr>(?:(?!</tr>).)*<td>{mark} 2</td>.*?</tr>", RegexOptions.Singleline).Value, "<td>([^<]*)</td>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
            var row = (await PageForms.IvpSheet(c, "/" + Regex.Match(page, "taskreport.ivp/excel[^\"]*").Value)).Select(r => r.Select(x => x.ToString()).ToList()).Single(r => r.Any(x => x.EndsWith(mark + " 2")));
            Assert.Equal(new[] { "In progress", "Service " + mark }, screen.Intersect(new[] { "In progress", "Service " + mark }));
            Assert.Equal(screen.Skip(2).Take(3), row.Skip(2).Take(3)); // status, priority and service, as on the screen
        }

        [Fact]
        public async Task ReportExcelNamesAndCountsAreLinkedToTheirTasks()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            int id;
            using (var dc = new AlraNixDataContext())
                id = dc.Tasks.Single(t => t.Name == mark + " 2").Id;
            // The .ivp task and expenses reports: the Name cell holds the name, linked to the task.
            foreach (var report in new[] { "taskreport", "taskexpensesreport" })
            {
                var page = await IvpReport(c, report, mark);
                var name = (await PageForms.IvpSheet(c, "/" + Regex.Match(page, report + ".ivp/excel[^\"]*").Value)).SelectMany(r => r).Single(x => x.ToString() == mark + " 2");
                Assert.EndsWith("/redirect.htm?page=task/view/" + id, name.Hyperlink?.Address);
            }
            // The MVC task report, the task list and the reference list: the Name cell too.
            foreach (var tasks in await TaskSheets(c, service.Id, mark))
                Assert.EndsWith("task/view/" + id, tasks.Cells[tasks.Dimension.Address].Single(x => x.Text == mark + " 2").Hyperlink?.OriginalString);
            // The MVC executor report: a count is a number, linked to its task list.
            var ws = await Sheet(c, "ExecutorReport", "fttname", "1", "fltname", mark);
            var cells = ws.Cells[ws.Dimension.Address];
            var total = ws.Cells[cells.Single(x => x.Text.Trim() == "Administrator").Start.Row, cells.First(x => x.Text == "Total big").Start.Column];
            Assert.Equal(3d, total.Value);
            Assert.Contains("/redirect.htm?page=", total.Hyperlink?.AbsoluteUri);
        }

        [Fact]
        public async Task ApplyOnTheColumnsAndQuestionnairePagesShowsTheReport()
        {
            var c = await web.SignedIn();
            foreach (var url in new[] { "/statuschangereport.ivp/loadcolumns", "/statustimespentreport.ivp/loadcolumns", "/questionnairegeneralreport.ivp/loadquestionnaire", "/questionnairetaskreport.ivp/loadquestionnaire" })
            {
                var page = await c.GetStringAsync(url);
                // The form's action as a browser resolves it: against the page's base, else the page's own URL.
                var pageBase = new Uri(c.BaseAddress!, Regex.Match(page, "<base href=\"([^\"]*)\"").Groups[1].Value is var b && b.Length > 0 ? b : url);
                var action = new Uri(pageBase, PageForms.Attr(Regex.Match(page, "<form[^>]*>").Value, "action"));
                var r = await c.GetAsync(action + "?" + string.Join("&", PageForms.BrowserFields(page).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                Assert.Contains("Records: ", await r.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task PeriodAndFieldColumnHeadersSortTheRows()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            // A text field on a copy of the standard type, given on three more tasks.
            var type = int.Parse((await c.PostAsync("/TaskType/Copy", PageForms.Form("TypeId", "1", "Name", "Type " + mark, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"))).Headers.Location!.ToString().Split('/', '?')[^1]);
            var field = new TaskTypeField { TypeId = type, FieldTypeId = (int)Domain.FieldType.String, NameXml = new XElement("Language", new XElement("En", "Note " + mark)) };
            using (var dc = new AlraNixDataContext())
            {
                dc.TaskTypeFields.Add(field);
                var executor = dc.Users.OrderBy(u => u.Id).FirstOrDefault(u => u.Id != 1) ?? dc.Users.Add(new User { Name = "E" + mark, Login = "e" + mark, Email = mark + "@example.com", RoleId = 3, CompanyId = 1 }).Entity;
                var substitute = dc.Roles.FirstOrDefault(x => x.TypeId == 4) ?? dc.Roles.Add(new Role { TypeId = 4, SortOrder = 9, NameXml = new XElement("Language", new XElement("En", "Substitute")) }).Entity;
                dc.SaveChanges();
                dc.ServiceUsers.Add(new ServiceUser { ServiceId = service.Id, UserId = 1, RoleId = substitute.Id, DirectLink = true });
                dc.ServiceUsers.Add(new ServiceUser { ServiceId = service.Id, User = executor, RoleId = 1, DirectLink = true });
                dc.SaveChanges();
            }
            foreach (var v in new[] { "c", "a", "b" })
                await PageForms.SaveTask(c, 0, new() { ["Name"] = mark + " f" + v, ["TypeId"] = type.ToString(), ["field" + field.Id] = v }, null, $"/Task/Create?serviceId=1&typeId={type}");
            var tasks = await IvpReport(c, "taskreport", mark, async page =>
            {
                var columns = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(taskreport.ivp/loadcolumns)\"").Groups[1].Value);
                Assert.Contains($"value=\"field{field.Id}\"", columns); // the field's box, ticked below
                await c.GetStringAsync("/taskreport.ivp/list?" + string.Join("&", PageForms.BrowserFields(columns).Append(("tb_columns", "field" + field.Id)).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            });
            var byField = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(tasks, $"href=\"(taskreport.ivp/list\\?[^\"]*tb_orderby=field{field.Id}%20asc)\"").Groups[1].Value));
            Assert.Equal(new[] { "a", "b", "c" }, Regex.Matches(byField, $"<td>{mark} f(\\w)</td>").Select(m => m.Groups[1].Value));
            var changes = await IvpReport(c, "statuschangereport", mark, ApplyColumns(c, "statuschangereport"));
            var byPeriod = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(changes, "href=\"(statuschangereport.ivp/list\\?[^\"]*tb_orderby=Interval9%20asc)\"").Groups[1].Value));
            Assert.Matches("<td>New -> In progress</td>(\\s*<td>0</td>)*\\s*<td><a [^>]*>1</a>", byPeriod);
            LeaveSeat(service.Id);
        }

        [Fact]
        public async Task TaskReportAndItsExcelShowTheTaskTypeFieldValuesTheCardSaved()
        {
            var c = await web.SignedIn();
            var mark = "trf" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var type = int.Parse((await c.PostAsync("/TaskType/Copy", PageForms.Form("TypeId", "1", "Name", "Type " + mark, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"))).Headers.Location!.ToString().Split('/', '?')[^1]);
            // A String, a Date and a Bool field, filled on the card (it keeps them in TaskFieldValues) and ticked on the Columns page.
            var fields = new[] { 1, 3, 4 }.Select(t => new TaskTypeField { TypeId = type, FieldTypeId = t, NameXml = new XElement("Language", new XElement("En", "F" + t + mark)) }).ToList();
            using (var dc = new AlraNixDataContext())
            {
                dc.TaskTypeFields.AddRange(fields);
                dc.SaveChanges();
            }
            await PageForms.SaveTask(c, 0, new() { ["Name"] = mark, ["TypeId"] = type.ToString(), ["field" + fields[0].Id] = "note", ["field" + fields[1].Id] = "2026-12-30T00:00", ["field" + fields[2].Id] = "true" }, null, $"/Task/Create?serviceId=1&typeId={type}");
            await IvpReport(c, "taskreport", mark, async page =>
            {
                var columns = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(taskreport.ivp/loadcolumns)\"").Groups[1].Value);
                await c.GetStringAsync("/taskreport.ivp/list?" + string.Join("&", PageForms.BrowserFields(columns).Concat(fields.Select(f => ("tb_columns", "field" + f.Id))).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            });
            var (_, cells) = await Screen(c, "TaskReport", "fttname", "1", "fltname", mark);
            Assert.Equal(new[] { "note", "30.12.2026", "True" }, cells.Skip(cells.IndexOf(mark)).Where(x => x is "note" or "30.12.2026" or "True"));
            var rows = await Excel(c, "TaskReport", "fttname", "1", "fltname", mark);
            var row = rows.Single(r => r.Any(x => x.EndsWith(" " + mark)));
            Assert.Equal(new[] { "note", "30.12.2026", "Yes" }, fields.Select(f => row[Array.IndexOf(rows[0], "F" + f.FieldTypeId + mark)]));
        }

        [Fact]
        public async Task PeriodReportsColumnsPagesOpenAndApplyInRussian()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            int id;
            using (var dc = new AlraNixDataContext())
                id = dc.Tasks.Single(t => t.Name == mark + " 2").Id;
            await PageForms.Language(c, "ru");
            try
            {
                // Both Columns pages offer today's date (a day above 12) and their Apply reads it as given.
                var spent = await IvpReport(c, "statustimespentreport", mark, ApplyColumns(c, "statustimespentreport"));
                Assert.Contains($"<td><a id='taskid_{id}' href='Task/View/{id}'>{id}</a></td>", spent);
                var changes = await IvpReport(c, "statuschangereport", mark, ApplyColumns(c, "statuschangereport"));
                Assert.Contains(">" + DateTime.Today.ToString("dd MMMM yyyy", new System.Globalization.CultureInfo("ru-RU")) + "</a>", changes); // the last period
            }
            finally
            {
                await PageForms.Language(c, "en");
            }
        }

        /// <summary>The sheets of the MVC task report's Excel (its form) and of the task list's and the reference list's Excel
        /// (their pages' links, searching the service's tasks by the name part).</summary>
        private static async Task<List<ExcelWorksheet>> TaskSheets(HttpClient c, int service, string mark)
        {
            var sheets = new List<ExcelWorksheet> { await Sheet(c, "TaskReport", "fttname", "1", "fltname", mark) };
            foreach (var list in new[] { "Index", "Report" })
            {
                var page = await c.GetStringAsync($"/Task/{list}?reset=true&tb_serviceid={service}&tb_search={mark}&tb_islikesearch=true");
                sheets.Add(new ExcelPackage(new MemoryStream(await c.GetByteArrayAsync(WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]+)\">Excel<").Groups[1].Value)))).Workbook.Worksheets.First());
            }
            // Reset: the other tests read the report's Excel and the lists unfiltered.
            foreach (var page in new[] { "/TaskReport/ExcelToken", "/Task/Index", "/Task/Report" })
                await c.GetStringAsync(page + "?reset=true");
            return sheets;
        }

        [Fact]
        public async Task TaskListAndTaskReportExcelDatesAreDatesInRussian()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            await PageForms.Language(c, "ru");
            try
            {
                foreach (var ws in await TaskSheets(c, service.Id, mark))
                {
                    var row = ws.Cells[ws.Dimension.Address].Single(x => x.Text.EndsWith(mark + " 2")).Start.Row;
                    var dates = ws.Cells[1, 1, 1, ws.Dimension.End.Column].Where(h => h.Text is "Created" or "Deadline").Select(h => ws.Cells[row, h.Start.Column].Value).ToList();
                    Assert.NotEmpty(dates);
                    Assert.All(dates, d => Assert.IsType<double>(d)); // a date cell (its serial number), not text
                }
            }
            finally
            {
                await PageForms.Language(c, "en");
            }
        }

        /// <summary>The executor given to the service leaves its seat of the Free plan.</summary>
        private static void LeaveSeat(int serviceId)
        {
            using var dc = new AlraNixDataContext();
            dc.ServiceUsers.RemoveRange(dc.ServiceUsers.Where(su => su.ServiceId == serviceId && su.UserId != 1));
            dc.SaveChanges();
        }

        /// <summary>A count of an .ivp report page: posts the tasks' ids through the page's detalization form; returns the
        /// reference list it opens.</summary>
        private static async Task<string> CountsList(HttpClient c, params int[] ids)
        {
            var detalization = Regex.Match(await c.GetStringAsync("/statuschangereport.ivp/list"), "<form id=\"detalization\"[^>]*>.*?</form>", RegexOptions.Singleline).Value;
            var fields = PageForms.BrowserFields(detalization).Select(f => f.Item1 == "tb_taskIds" ? (f.Item1, "," + string.Join(",", ids)) : f).ToArray();
            return await (await c.PostAsync("/" + PageForms.Attr(detalization, "action"), PageForms.Form(fields))).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task ACountListsExactlyItsTasksAfterAnEarlierDrillDown()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            int id;
            using (var dc = new AlraNixDataContext())
                id = dc.Tasks.Single(t => t.Name == mark + " 2").Id;
            // An earlier drill-down: the creator report's count of the New tasks opens the reference list with that filter.
            var link = WebUtility.HtmlDecode(Regex.Match(await IvpReport(c, "creatorreport", mark), "href=\"(task/report\\?[^\"]*fltstatusid=1)\">2<").Groups[1].Value);
            Assert.Equal(2, Regex.Matches(await c.GetStringAsync("/" + link), "href=\"Task/view/(\\d+)\"").Select(m => m.Value).Distinct().Count());
            // Then a count (the In progress task) lists only it.
            var listed = await CountsList(c, id);
            Assert.Equal(new[] { id.ToString() }, Regex.Matches(listed, "href=\"Task/view/(\\d+)\"").Select(m => m.Groups[1].Value).Distinct());
        }

        [Fact]
        public async Task ACountsListExcelHoldsTheTasksOfEveryServiceThePageLists()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            var other = int.Parse(Regex.Match((await Card(c, 0, 1, "Name", mark + " default")).Headers.Location!.ToString(), @"View/(\d+)").Groups[1].Value);
            int[] ids;
            using (var dc = new AlraNixDataContext())
                ids = dc.Tasks.Where(t => t.ServiceId == service.Id).Select(t => t.Id).Take(2).ToList().Append(other).OrderBy(x => x).ToArray();
            // A count of tasks in the new service and in the administrator's default service (1); its Excel link as the page shows it.
            var listed = await CountsList(c, ids);
            Assert.Equal(ids.Select(x => x.ToString()), Regex.Matches(listed, "href=\"Task/view/(\\d+)\"").Select(m => m.Groups[1].Value).Distinct().OrderBy(int.Parse));
            var rows = PageForms.Sheet(await c.GetByteArrayAsync(WebUtility.HtmlDecode(Regex.Match(listed, "href=\"([^\"]+)\">Excel<").Groups[1].Value)));
            var no = Array.IndexOf(rows[0], "No.");
            Assert.Equal(ids.Select(x => x.ToString()), rows.Skip(1).Select(r => r[no]).OrderBy(int.Parse));
        }

        [Fact]
        public async Task AnExcelCountsLinkOpensItsTasksThroughTheRedirectPage()
        {
            var c = await web.SignedIn();
            var (service, mark) = await ThreeTasks(c);
            var link = Row(await Excel(c, "ServiceReport", "fttname", "1", "fltname", mark), "Service " + mark)["New"].Split(' ')[0];
            var redirect = await c.GetAsync(link);
            Assert.Equal(HttpStatusCode.OK, redirect.StatusCode);
            // The page's script opens its page parameter (HTML-decoded), resolved against the page itself.
            var list = await c.GetStringAsync(new Uri(redirect.RequestMessage!.RequestUri!, WebUtility.HtmlDecode(Uri.UnescapeDataString(link.Split("page=")[1]))));
            var listed = Regex.Matches(list, "href=\"Task/view/(\\d+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
            await c.GetStringAsync("/Task/Report?reset=true"); // the reference list keeps the link's filter until reset
            using var dc = new AlraNixDataContext();
            Assert.Equal(2, listed.Count);
            Assert.All(listed, id => Assert.Equal(service.Id, dc.Tasks.Find(int.Parse(id))!.ServiceId));
        }
    }
}
