using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNixDataContext = AlraNix.Domain.Models.AlraNixDataContext;
using Category = AlraNix.Domain.Models.Category;
using ServiceCategory = AlraNix.Domain.Models.ServiceCategory;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using DTask = AlraNix.Domain.Models.Task;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    [Collection("web")]
    public class TaskListTests
    {
        private readonly WebFixture web;

        public TaskListTests(WebFixture web) => this.web = web;

        private AlraNixDataContext Dc() => web.Services.CreateScope().ServiceProvider.GetRequiredService<AlraNixDataContext>();

        /// <summary>Tasks of the seeded administrator on the first service, in the initial status, named tag + suffix.</summary>
        private int[] NewTasks(string tag, params string[] suffixes)
        {
            using var dc = Dc();
            var admin = dc.Users.Single(u => u.Login == "admin");
            var tasks = suffixes.Select(s => new DTask
            {
                Name = tag + s, CreatorId = admin.Id, PriorityId = dc.Priorities.Min(p => p.Id), StatusId = dc.Status.Single(x => x.IsInitial).Id,
                ServiceId = dc.Services.Min(x => x.Id), TypeId = dc.TaskTypes.Min(x => x.Id), Created = DateTime.Now, Version = 1
            }).ToList();
            dc.Tasks.AddRange(tasks);
            dc.SaveChanges();
            return tasks.Select(t => t.Id).ToArray();
        }

        private static async Task<string> Ok(Task<HttpResponseMessage> request)
        {
            var response = await request;
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return body;
        }

        [Fact]
        public async Task ListSortsAndPages()
        {
            var tag = "vtl" + Guid.NewGuid().ToString("N")[..8];
            NewTasks(tag, "a", "b", "c");
            var client = await web.SignedIn();
            var desc = await Ok(client.GetAsync("/Task/List?reset=true&tb_orderby=Name%20DESC&tb_pagesize=200"));
            Assert.True(desc.IndexOf(tag + "c") < desc.IndexOf(tag + "b") && desc.IndexOf(tag + "b") < desc.IndexOf(tag + "a"));
            var page1 = await Ok(client.GetAsync("/Task/List?reset=true&tb_pagesize=2"));
            Assert.Contains(tag + "c", page1);
            Assert.DoesNotContain(tag + "a", page1);
            Assert.Contains("tb_page=2", page1);
            Assert.Contains(tag + "a", await Ok(client.GetAsync("/Task/List?tb_page=2")));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task ListShowsOnlyTheColumnsChosen()
        {
            NewTasks("vtk", "1");
            var client = await web.SignedIn();
            var offered = Regex.Matches(await Ok(client.GetAsync("/Task/Index?reset=true")), "name=\"tb_columns\" value=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("PriorityName", offered);
            await Ok(client.GetAsync("/Task?" + string.Join("&", offered.Where(c => c == "Id" || c == "StatusName").Select(c => "tb_columns=" + c))));
            var header = Regex.Match(await Ok(client.GetAsync("/Task/List")), "<tr><th></th>(.*?)</tr>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Equal(new[] { "No.", "Status" }, Regex.Matches(header, "<th>(.*?)</th>", RegexOptions.Singleline).Select(m => Regex.Replace(m.Groups[1].Value, "<[^>]+>|[▲▼]", "").Trim()));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task CountLineGivesTheTasksTheFilterFinds()
        {
            NewTasks("vtn", "1", "2", "3");
            var client = await web.SignedIn();
            static int Count(string html) => int.Parse(Regex.Match(html, @"<p>(\d+) tasks</p>").Groups[1].Value);
            var all = await Ok(client.GetAsync("/Task/List?reset=true&tb_pagesize=200"));
            Assert.Equal(Math.Min(Count(all), 200), Regex.Matches(all, "name=\"taskIds\"").Count);
            Assert.Equal(Count(all), Count(await Ok(client.GetAsync("/Task/List?reset=true&tb_pagesize=2"))));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task PagesAroundTheListRender()
        {
            var client = await web.SignedIn();
            foreach (var url in new[] { "/Task/Index", "/Task/Report", "/Task/ReprotList", "/Task/List?tb_mode=tree" })
                await Ok(client.GetAsync(url));
            Assert.Contains("<form", await Ok(client.PostAsync("/Task/LoadFilter", Form(new string[0]))));
            var excel = await client.GetAsync("/Task/Excel");
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excel.Content.Headers.ContentType?.MediaType);
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await excel.Content.ReadAsByteArrayAsync())[..2]));
        }

        [Fact]
        public async Task SavedFilterIsStoredListedAppliedAndDeleted()
        {
            var name = "vtf" + Guid.NewGuid().ToString("N")[..8];
            var client = await web.SignedIn();
            await Ok(client.PostAsync("/Task/SaveState", Form(("FilterName", name), ("tb_orderby", "Name ASC"))));
            using var dc = Dc();
            var filter = dc.Filter.Single(f => f.Name == name);
            Assert.Equal("task", filter.Page);
            Assert.Contains("tb_orderby=Name ASC", filter.SerializeFilter);
            Assert.Contains(name, await Ok(client.PostAsync("/Task/LoadSavedStates", Form(new string[0]))));
            await Ok(client.GetAsync("/Task/List?stateid=" + filter.Id));
            await Ok(client.PostAsync("/Task/DeleteState", Form(("id", filter.Id.ToString()))));
            Assert.False(dc.Filter.Any(f => f.Id == filter.Id));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task MassActionsChangeTheCheckedTasks()
        {
            var ids = NewTasks("vtm", "1", "2");
            var client = await web.SignedIn();
            using var dc = Dc();
            var priority = dc.Priorities.Max(p => p.Id);
            var initial = dc.Status.Single(s => s.IsInitial).Id;
            var status = dc.WorkflowStatusMatrixes.First(m => m.FromStatusId == initial && m.ToStatusId != initial).ToStatusId;
            var taskIds = ids.Select(i => ("taskIds", i.ToString())).ToArray();
            Assert.Contains("\"IsOk\":true", await Ok(client.PutAsync("/Task/ChangePriority", Form(taskIds.Append(("priorityId", priority.ToString())).ToArray()))));
            Assert.Contains("\"IsOk\":true", await Ok(client.PutAsync("/Task/ChangeTasksStatuses", Form(("taskIds", ids[0].ToString()), ("statusId", status.ToString()), ("comment", "vtm status")))));
            await Ok(client.PutAsync("/Task/AddComentTaskList", Form(taskIds.Append(("comment", "vtm mass")).ToArray())));
            await Ok(client.PutAsync("/Task/MarkTasksAsRead", Form(taskIds)));
            var tasks = dc.Tasks.AsNoTracking().Where(t => ids.Contains(t.Id)).OrderBy(t => t.Id).ToList();
            Assert.All(tasks, t => Assert.Equal(priority, t.PriorityId));
            Assert.Equal(status, tasks[0].StatusId);
            Assert.Equal(2, dc.TaskLifetimes.Count(l => ids.Contains(l.TaskId) && l.Comments == "vtm mass"));
        }

        [Fact]
        public async Task SetParentMergeAndDelete()
        {
            var ids = NewTasks("vtp", "parent", "child", "merged", "deleted");
            var client = await web.SignedIn();
            Assert.Contains("\"IsOk\":true", await Ok(client.PostAsync("/Task/SetParent", Form(("ids", ids[1].ToString()), ("parentId", ids[0].ToString())))));
            Assert.Contains("\"IsOk\":true", await Ok(client.PostAsync("/Task/Merge", Form(("ids", ids[2].ToString()), ("parentId", ids[0].ToString())))));
            Assert.Contains("\"IsOk\":true", await Ok(client.PostAsync("/Task/Delete", Form(("ids", ids[3].ToString())))));
            using var dc = Dc();
            var tasks = dc.Tasks.AsNoTracking().Include(t => t.Status).Where(t => ids.Contains(t.Id)).OrderBy(t => t.Id).ToList();
            Assert.Equal(3, tasks.Count);
            Assert.Equal(ids[0], tasks[1].ParentId);
            Assert.Equal(ids[0], tasks[1].RootId);
            Assert.Equal(ids[0], tasks[2].ParentId);
            Assert.True(tasks[2].Status.IsFinal);
            Assert.Contains(dc.TaskLifetimes.Where(l => l.TaskId == ids[2]).Select(l => l.Comments).ToList(), c => c.Contains("#" + ids[0]));
            Assert.Contains("vtpchild", await Ok(client.GetAsync("/Task/List?reset=true&tb_mode=tree")));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task TreeListShowsARootOnceWhenSeveralOfItsTasksMatch()
        {
            var tag = "vtt" + Guid.NewGuid().ToString("N")[..8];
            var ids = NewTasks(tag, "root", "a", "b");
            var client = await web.SignedIn();
            await Ok(client.PostAsync("/Task/SetParent", Form(("ids", ids[1].ToString()), ("ids", ids[2].ToString()), ("parentId", ids[0].ToString()))));
            var list = await Ok(client.GetAsync($"/Task/List?reset=true&tb_mode=tree&tb_search={tag}&tb_islikesearch=true"));
            Assert.Equal(ids, Regex.Matches(list, "name=\"taskIds\" value=\"(\\d+)\"").Select(m => int.Parse(m.Groups[1].Value)).OrderBy(i => i));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task CategoriesAreSetAndRemoved()
        {
            var ids = NewTasks("vtc", "1", "2");
            using var dc = Dc();
            var category = new Category { NameXmlMapped = "<Language><En>vtc</En></Language>", Path = "" };
            dc.Categories.Add(category);
            dc.SaveChanges();
            dc.ServiceCategories.Add(new ServiceCategory { ServiceId = dc.Services.Min(s => s.Id), CategoryId = category.Id, UsageDate = DateTime.Now });
            dc.SaveChanges();
            var client = await web.SignedIn();
            var tids = ids.Select(i => ("tids", i.ToString()));
            await Ok(client.PostAsync("/Task/TasksSetCategoriesDialog", Form(ids.Select(i => ("taskIds", i.ToString())).ToArray())));
            await Ok(client.PostAsync("/Task/TasksSetCategories", Form(tids.Append(("cids", category.Id.ToString())).ToArray())));
            Assert.Equal(2, dc.TaskCategories.Count(c => c.CategoryId == category.Id));
            await Ok(client.PostAsync("/Task/TasksUnsetCategories", Form(("tids", ids[0].ToString()), ("cids", category.Id.ToString()))));
            Assert.Equal(ids[1], dc.TaskCategories.Single(c => c.CategoryId == category.Id).TaskId);
        }

        [Fact]
        public async Task FilterChoosesACategoryAnExecutorAndACreatorsCompanyFromTheirListsAddresses()
        {
            var tag = "vtq" + Guid.NewGuid().ToString("N")[..8];
            var ids = NewTasks(tag, "1", "2", "3", "4");
            using (var dc = Dc())
            {
                // Task 1 alone has the category Кошка, the administrator as executor and an opener of the company Ромашка.
                var cats = new[] { "Кошка", "Собака" }.Select(n => new Category { NameXmlMapped = $"<Language><En>{tag}{n}</En><Ru>{tag}{n}</Ru></Language>", Path = "" }).ToArray();
                var users = new[] { "Ромашка", "Лютик" }.Select(n => new AlraNix.Domain.Models.User { Name = tag + n, Login = tag + n, RoleId = dc.Roles.First(r => r.TypeId == 2).Id, Company = new AlraNix.Domain.Models.Company { Name = tag + n, FullName = tag + n, TypeId = 1, ParentId = 1 } }).ToArray();
                dc.AddRange(cats);
                dc.AddRange(users);
                dc.SaveChanges();
                dc.AddRange(cats.Select(c => new ServiceCategory { ServiceId = dc.Services.Min(s => s.Id), CategoryId = c.Id, UsageDate = DateTime.Now }));
                dc.AddRange(users.Select(u => new AlraNix.Domain.Models.ServiceCompany { ServiceId = dc.Services.Min(s => s.Id), CompanyId = u.CompanyId }));
                dc.AddRange(new[] { 0, 2, 3 }.Select(i => new AlraNix.Domain.Models.TaskCategory { TaskId = ids[i], CategoryId = cats[0].Id }).Append(new() { TaskId = ids[1], CategoryId = cats[1].Id }));
                dc.AddRange(new[] { 0, 1, 3 }.Select(i => new AlraNix.Domain.Models.TaskExecutor { TaskId = ids[i], UserId = 1 }));
                dc.Tasks.Where(t => ids.Contains(t.Id)).ExecuteUpdate(x => x.SetProperty(t => t.CreatorId, t => t.Id == ids[3] ? users[1].Id : users[0].Id));
                dc.SaveChanges();
            }
            var client = await web.SignedIn();
            try
            {
                foreach (var lang in new[] { "en", "ru" })
                {
                    await Language(client, lang);
                    var index = await Ok(client.GetAsync("/Task/Index?reset=true"));
                    var page = await Ok(client.PostAsync(Regex.Match(index, "action=\"([^\"]+)\"><button type=\"submit\">Show filter").Groups[1].Value, Form(new string[0])));
                    var fields = BrowserFields(page);
                    // The page's script fills the selects that have an acurl from that address.
                    Assert.Contains("acurl", await Ok(client.GetAsync("/" + Regex.Match(page, "<script src=\"([^\"]+)\"").Groups[1].Value)));
                    // Each list's select asks its acurl for the typed part as the page's script does, and the one entry found is chosen.
                    foreach (var (column, part, type) in new[] { ("CategoryId", tag + "кошка", "1"), ("TaskExecutors", "dministrator", "3"), ("Creator_Company_Path", tag + "ромашка", "1") })
                    {
                        var acurl = WebUtility.HtmlDecode(Attr(Regex.Match(page, $"<select id=\"flt{column}\"[^>]*>").Value, "acurl"));
                        var found = JObject.Parse(await Ok(client.GetAsync("/" + acurl + (acurl.Contains('?') ? "&" : "?") + "q=" + Uri.EscapeDataString(part)))).PropertyValues().OfType<JArray>().First();
                        var entry = ((JObject)Assert.Single(found)).PropertyValues().ToList();
                        var value = (entry.OfType<JObject>().FirstOrDefault()?.PropertyValues() ?? entry.Skip(1)).First().ToString();
                        fields = fields.Where(f => f.Item1 != "ftt" + column).Append(("ftt" + column, type)).Append(("flt" + column, value)).ToList();
                    }
                    var filtered = await Ok(client.GetAsync("/Task/Index?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)))));
                    var list = await Ok(client.GetAsync("/Task/List"));
                    Assert.Equal(new[] { tag + "1" }, Regex.Matches(list, tag + "\\d(?=<)").Select(m => m.Value));
                    // The filter page shows the chosen entries back as selected.
                    var again = await Ok(client.PostAsync(Regex.Match(filtered, "action=\"([^\"]+)\"><button type=\"submit\">Show filter").Groups[1].Value, Form(new string[0])));
                    Assert.Equal(new[] { tag + "Кошка", "Administrator", tag + "Ромашка" }, Regex.Matches(again, "<option value=\"[^\"]+\" selected=\"true\">([^<]+)<").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
                }
            }
            finally
            {
                await Language(client, "en");
                await Ok(client.GetAsync("/Task/List?reset=true"));
            }
        }

        [Fact]
        public async Task ListReportAndExcelOpenWithTwoTypesSharingAFieldName()
        {
            var client = await web.SignedIn();
            var field = "Serial " + Guid.NewGuid().ToString("N")[..8];
            foreach (var type in new[] { "One", "Two" })
            {
                var copy = BrowserFields(await Ok(client.GetAsync("/TaskType/ShowCopyDialog?typeId=1")), "/TaskType/Copy").Where(f => f.Item1 != "Name").Append(("Name", type + field)).Append(("IsBindToTypeServices", "true")).ToArray();
                var id = (await client.PostAsync("/TaskType/Copy", Form(copy))).Headers.Location!.ToString().Split('/')[^1];
                var list = await Ok(client.GetAsync(WebUtility.HtmlDecode(Regex.Match(await Ok(client.GetAsync("/TaskType/Index")), "href=\"(/?tasktypedesignerfield.ivp/list\\?typeid=" + id + ")\"").Groups[1].Value)));
                var create = await Ok(client.GetAsync(Regex.Match(list, "href=\"([^\"]+/create[^\"]*)\"").Groups[1].Value));
                await Ok(client.PostAsync("/tasktypedesignerfield.ivp/save", Form(BrowserFields(create).Where(f => f.Item1 != "Name").Append(("Name", field)).ToArray())));
            }
            // The page's Columns form, applied as offered, keeps the shared field's column.
            var index = await Ok(client.GetAsync("/Task/Index?reset=true"));
            var columns = BrowserFields(index.Substring(index.IndexOf("<summary>Columns</summary>")));
            await Ok(client.GetAsync("/Task?" + string.Join("&", columns.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)))));
            var header = Regex.Match(await Ok(client.GetAsync("/Task/List")), "<tr><th></th>(.*?)</tr>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Single(Regex.Matches(header, field));
            await Ok(client.GetAsync("/Task/Report"));
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await client.GetByteArrayAsync("/Task/Excel"))[..2]));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task TypeFieldColumnsShowADriversBookingsValuesInTheListAndItsExcelAndSortByThem()
        {
            var client = await web.SignedIn();
            var tag = "vtd" + Guid.NewGuid().ToString("N")[..8];
            var type = await CustomType(client, "Drivers", new[] { (7, 3), (8, 1), (9, 1), (10, 1), (11, 1), (12, 5), (13, 5) }, (13, "Volvo"));
            var page = await Ok(client.GetAsync($"/Drivers/Create?serviceId=1&typeId={type}"));
            // Passengers a, then b: newest first b comes first, by the passenger (F8) a.
            foreach (var (passenger, date) in new[] { ("a", "2026-12-21T10:00"), ("b", "2026-12-20T10:00") })
                Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync("/Drivers/Save/0", new FormUrlEncodedContent(FieldsOf(page, "customfield7", date, "customfield8", tag + passenger)))).StatusCode);
            await Ok(client.GetAsync($"/Task/Index?reset=true&tb_search={tag}&tb_islikesearch=true"));
            var sort = WebUtility.HtmlDecode(Regex.Match(await Ok(client.GetAsync("/Task/List")), "href=\"([^\"]+)\">F8</a>").Groups[1].Value);
            var index = await Ok(client.GetAsync(sort));
            var list = await Ok(client.GetAsync(Regex.Match(index, "href=\"([^\"]+)\">Show list<").Groups[1].Value));
            Assert.Equal(new[] { tag + "a", tag + "b" }, Regex.Matches(list, ">(" + tag + "[ab])<").Select(m => m.Groups[1].Value));
            var rows = Sheet(await client.GetByteArrayAsync(WebUtility.HtmlDecode(Regex.Match(index, "href=\"([^\"]+)\">Excel<").Groups[1].Value)));
            Assert.Equal(new[] { tag + "a", tag + "b" }, rows.Skip(1).Select(r => r[Array.IndexOf(rows[0], "F8")]));
            Assert.StartsWith("21.12.2026", rows[1][Array.IndexOf(rows[0], "F7")]);
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task CreatorAndExecutorLinksOpenThoseUsers()
        {
            var client = await web.SignedIn();
            var r = await SaveTask(client, 0, new() { ["Name"] = "vtu" + Guid.NewGuid().ToString("N")[..8] });
            var id = Regex.Match(r.Headers.Location!.ToString(), @"\d+$").Value;
            var row = Regex.Match(await Ok(client.GetAsync("/Task/List?reset=true")), "value=\"" + id + "\".*?</tr>", RegexOptions.Singleline).Value;
            var links = Regex.Matches(row, "href=\"(user\\.ivp/viewhash/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, links.Count);
            foreach (var link in links)
                Assert.Contains("name=\"Login\" value=\"admin\"", await Ok(client.GetAsync("/" + link)));
        }

        [Fact]
        public async Task SaveFilterKeepsTheListAndShowsWhyAFilterWithoutNameIsNotSaved()
        {
            var name = "vts" + Guid.NewGuid().ToString("N")[..8];
            var client = await web.SignedIn();
            var fields = BrowserFields(await Ok(client.GetAsync("/Task/Index?reset=true")), "/Task/SaveState");
            var page = await Ok(client.PostAsync("/Task/SaveState", Form(fields.Where(f => f.Item1 != "FilterName").Append(("FilterName", name)).ToArray())));
            Assert.Contains("<h1>Tasks</h1>", page);
            Assert.Contains(">" + name + "</a>", page);
            Assert.Contains("No name", await Ok(client.PostAsync("/Task/SaveState", Form(fields.ToArray()))));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task FilterDatesTypedAsTheFilterShowsThemFilterTheListAgainWhenAppliedAsShownInEnglishAndRussian()
        {
            var tag = "vtd" + Guid.NewGuid().ToString("N")[..8];
            var ids = NewTasks(tag, "in", "out");
            using (var dc = Dc())
            {
                dc.Tasks.Find(ids[0])!.Deadline = new DateTime(2026, 12, 21, 10, 0, 0);
                dc.Tasks.Find(ids[1])!.Deadline = new DateTime(2026, 12, 23, 10, 0, 0);
                dc.SaveChanges();
            }
            var client = await web.SignedIn();
            foreach (var lang in new[] { "ru", "en" })
            {
                await Language(client, lang);
                // Deadline from 21.12.2026 to 22.12.2026 as typed, then the filter's form posted again as it shows them.
                var fields = BrowserFields(await Ok(client.PostAsync("/Task/LoadFilter", Form(new string[0])))).Where(f => !f.Item1.EndsWith("deadline")).Concat(new[] { ("fttdeadline", "2"), ("flt1deadline", "21.12.2026"), ("flt2deadline", "22.12.2026") });
                for (var i = 0; i < 2; i++)
                {
                    await Ok(client.GetAsync("/Task?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)))));
                    var list = await Ok(client.GetAsync("/Task/List?tb_pagesize=200"));
                    Assert.Contains(tag + "in", list);
                    Assert.DoesNotContain(tag + "out", list);
                    fields = BrowserFields(await Ok(client.PostAsync("/Task/LoadFilter", Form(new string[0]))));
                }
                Assert.Contains(("flt1deadline", "21.12.2026 00:00"), fields);
            }
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task TypeDateFieldFromADayListsTheTaskAfterItForAUserWestOfTheServer()
        {
            var tag = "vtz" + Guid.NewGuid().ToString("N")[..8];
            var client = await web.SignedIn();
            var type = int.Parse((await client.PostAsync("/TaskType/Copy", Form(("TypeId", "1"), ("Name", tag), ("IsBindToTypeServices", "true")))).Headers.Location!.ToString().Split('/', '?')[^1]);
            var id = NewTasks(tag, "row")[0];
            string key;
            using (var dc = Dc())
            {
                var field = new AlraNix.Domain.Models.TaskTypeField { TypeId = type, FieldTypeId = (int)AlraNix.Domain.FieldType.Date, NameXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", "F" + tag)) };
                dc.Tasks.Find(id)!.TypeId = type;
                dc.TaskFieldValues.Add(new AlraNix.Domain.Models.TaskFieldValues { TaskId = id, TaskTypeField = field, DateValue = new DateTime(2024, 3, 5) });
                dc.Users.Single(u => u.Login == "admin").TimeZone = "America/New_York";
                dc.SaveChanges();
                key = "Data_" + type + "_" + field.Id;
            }
            try
            {
                // The zone is taken at sign-in; the field between, inclusive, from 01.03.2024 with no upper date.
                client = await web.SignedIn();
                var fields = BrowserFields(await Ok(client.PostAsync("/Task/LoadFilter", Form(new string[0])))).Where(f => !f.Item1.EndsWith(key)).Concat(new[] { ("ftt" + key, "2"), ("flt1" + key, "01.03.2024") });
                await Ok(client.GetAsync("/Task?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)))));
                Assert.Contains(tag + "row", await Ok(client.GetAsync("/Task/List?tb_pagesize=200")));
            }
            finally
            {
                using (var dc = Dc())
                {
                    dc.Users.Single(u => u.Login == "admin").TimeZone = null;
                    dc.SaveChanges();
                }
                await Ok(client.GetAsync("/Task/List?reset=true"));
            }
        }

        [Fact]
        public async Task NameFilterFindsANameWithAnAmpersand()
        {
            var tag = "vta" + Guid.NewGuid().ToString("N")[..8];
            NewTasks(tag, " Smith & Sons", " Smith and Sons");
            var client = await web.SignedIn();
            await ApplyFilter(client, f => f == "fttname" || f == "fltname", ("fttname", "1"), ("fltname", tag + " Smith & Sons"));
            var list = await Ok(client.GetAsync("/Task/List?tb_pagesize=200"));
            Assert.Equal(new[] { tag + " Smith &amp; Sons" }, Regex.Matches(list, tag + "[^<]*").Select(m => m.Value).Distinct());
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        [Fact]
        public async Task HoursIsInWithNoNumbersListsNoTask()
        {
            NewTasks("vth", "1");
            var client = await web.SignedIn();
            await ApplyFilter(client, f => f.EndsWith("hours"), ("ftthours", "4"), ("flt1hours", ""));
            Assert.Contains("<p>0 tasks</p>", await Ok(client.GetAsync("/Task/List")));
            await Ok(client.GetAsync("/Task/List?reset=true"));
        }

        // Applies the task filter's form as it shows, with the given fields in place of those the predicate picks.
        private async Task ApplyFilter(HttpClient client, Func<string, bool> replaced, params (string, string)[] set)
        {
            var fields = BrowserFields(await Ok(client.PostAsync("/Task/LoadFilter", Form(new string[0])))).Where(f => !replaced(f.Item1)).Concat(set);
            await Ok(client.GetAsync("/Task?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)))));
        }

        [Fact]
        public async Task FirstViewListsWhatItsServiceSelectShowsAndSoDoesItsExcel()
        {
            var tag = "vsl" + Guid.NewGuid().ToString("N")[..8];
            using (var dc = Dc())
            {
                var service = new AlraNix.Domain.Models.Service { NameXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", tag)), FullName = tag, BreadCrumbs = "", IsPublic = true, DefaultPriorityId = 2 };
                dc.Services.Add(service);
                dc.SaveChanges();
                dc.Tasks.Find(NewTasks(tag, "x")[0])!.ServiceId = service.Id;
                dc.SaveChanges();
            }
            var client = await web.SignedIn();
            try
            {
                // The first view (no saved state), then the service its select shows chosen on its form.
                var select = Regex.Match(await Ok(client.GetAsync("/Task?reset=true")), "<option value=\"(-?\\d+)\" selected").Groups[1].Value;
                var first = Regex.Match(await Ok(client.GetAsync("/Task/List")), @"(\d+) tasks").Value;
                var excel = Sheet(await client.GetByteArrayAsync("/Task/Excel?actionKey=list")).Count - 1;
                await Ok(client.GetAsync("/Task?tb_serviceid=" + select));
                var chosen = Regex.Match(await Ok(client.GetAsync("/Task/List")), @"(\d+) tasks").Value;
                Assert.Equal(chosen, first);
                Assert.Equal(chosen, excel + " tasks");
            }
            finally
            {
                await Ok(client.GetAsync("/Task?reset=true"));
            }
        }

        [Fact]
        public async Task ARenamedCategoryShowsItsNewNameInTheListAndItsExcelAndADeletedOneIsNoLongerShown()
        {
            var tag = "vtr" + Guid.NewGuid().ToString("N")[..8];
            var ids = NewTasks(tag, "1");
            var category = new Category { NameXmlMapped = $"<Language><En>{tag}old</En></Language>", Path = "" };
            using (var dc = Dc())
            {
                dc.Categories.Add(category);
                dc.SaveChanges();
                dc.ServiceCategories.Add(new ServiceCategory { ServiceId = dc.Services.Min(s => s.Id), CategoryId = category.Id, UsageDate = DateTime.Now });
                dc.SaveChanges();
            }
            var client = await web.SignedIn();
            await Ok(client.PostAsync("/Task/TasksSetCategories", Form(("tids", ids[0].ToString()), ("cids", category.Id.ToString()))));
            try
            {
                var index = await Ok(client.GetAsync($"/Task?tb_columns=Id&tb_columns=Name&tb_columns=CategoriesCache&tb_search={tag}&tb_islikesearch=true"));
                var view = await Ok(client.GetAsync($"/Category/View/{category.Id}"));
                await client.PostAsync("/Category/Save", Form(BrowserFields(view, "/Category/Save").Where(f => f.Item1 != "Name").Append(("Name", tag + "new")).ToArray()));
                Assert.Contains("&nbsp;" + tag + "new<", await Ok(client.GetAsync("/Task/List")));
                var rows = Sheet(await client.GetByteArrayAsync(WebUtility.HtmlDecode(Regex.Match(index, "href=\"([^\"]+)\">Excel<").Groups[1].Value)));
                Assert.Equal(tag + "new", rows[1][Array.IndexOf(rows[0], "Categories")]);
                // Delete on the category list posts the ticked row as ids.
                var list = await Ok(client.GetAsync("/Category/List"));
                var fields = BrowserFields(list.Substring(list.IndexOf("<form method=\"post\"")));
                Assert.Contains("\"IsOk\":true", await Ok(client.PostAsync("/Category/Delete", Form(fields.Append(("id", category.Id.ToString())).Append(("ids", category.Id.ToString())).ToArray()))));
                Assert.DoesNotContain(tag + "new", await Ok(client.GetAsync("/Task/List")));
            }
            finally
            {
                await Ok(client.GetAsync("/Task/List?reset=true"));
            }
        }
    }
}
