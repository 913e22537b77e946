using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>Changing fields of several assets at once from the asset list, its field filters, and the task report's grouping.</summary>
    [Collection("web")]
    public class AssetFieldsAndReportGroupTests
    {
        private readonly WebFixture web;

        public AssetFieldsAndReportGroupTests(WebFixture web) => this.web = web;

        private static string Query(IEnumerable<(string, string)> fields) => string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)));

        [Fact]
        public async Task TickedAssetsOfOneTypeGetANewCommentAndTypeFieldValueAndKeepTheirOtherFields()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = new AssetType { Name = "Bulk " + tag };
            AssetTypeField Field(string name, string order) => new AssetTypeField { AssetType = type, NameXml = new XElement("Language", new XElement("En", name)), FieldTypeId = 1, SortOrder = order, ShowInList = true };
            var (serial, model) = (Field("Serial", "1|0"), Field("Model", "2|0"));
            var assets = new[] { "a", "b" }.Select(n => new Asset { AssetType = type, Name = n + tag, Breadcrumbs = n + tag, Comment = "old " + n, OwnerId = 1, Created = DateTime.Now }).ToList();
            var models = assets.Select(a => "M-" + a.Name).ToList();
            using (var dc = new AlraNixDataContext())
            {
                dc.AddRange(serial, model);
                dc.SaveChanges();
                foreach (var a in assets)
                    a.Data = new XElement("data", new XElement("field", new XAttribute("id", serial.Id), "S-" + a.Name), new XElement("field", new XAttribute("id", model.Id), models[assets.IndexOf(a)]));
                dc.Assets.AddRange(assets);
                dc.SaveChanges();
            }
            try
            {
                var list = await c.GetStringAsync("/assettable.ivp/list?tb_search=" + tag);
                var change = Regex.Match(list, "formaction=\"([^\"]+)\" formmethod=\"get\">Change fields<").Groups[1].Value;
                var ticked = assets.Select(a => ("id", Regex.Match(list, $"name=\"id\" value=\"({a.Id})\"").Groups[1].Value));
                var form = await c.GetStringAsync("/" + change + "?" + Query(ticked));
                var action = "assettable.ivp/changefieldssubmit";
                Assert.Contains("value=\"field" + serial.Id + "\"", form);
                var fields = PageForms.BrowserFields(form, action).Where(f => f.Item1 != "comment" && f.Item1 != "field" + serial.Id)
                    .Concat(new[] { ("displayedFields", "comment"), ("displayedFields", "field" + serial.Id), ("comment", "new " + tag), ("field" + serial.Id, "S-" + tag) });
                Assert.Contains("Fields changed", await (await c.PostAsync("/" + action, PageForms.Form(fields.ToArray()))).Content.ReadAsStringAsync());
            }
            finally
            {
                // The list keeps its search for the user: the other tests see the whole list.
                await c.GetStringAsync("/assettable.ivp/list?reset=true");
            }
            using (var dc = new AlraNixDataContext())
                foreach (var (a, m) in assets.Select(a => dc.Assets.Find(a.Id)).Zip(models))
                {
                    Assert.Equal(("new " + tag, 1), (a.Comment, a.OwnerId));
                    Assert.Equal(new[] { "S-" + tag, m }, a.Data.Elements("field").Select(x => x.Value).ToArray());
                }
        }

        [Fact]
        public async Task AssetTreePageExportsTheAssetsOfTwoChosenTypesAsAListAndTheTree()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var assets = new[] { "a", "b", "c" }.Select(n => new Asset { AssetType = new AssetType { Name = n + "Type " + tag }, Name = n + tag, Breadcrumbs = n + tag, OwnerId = 1, Created = DateTime.Now, Data = new XElement("data") }).ToList();
            using (var dc = new AlraNixDataContext())
            {
                dc.Assets.AddRange(assets);
                dc.SaveChanges();
            }
            var tree = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/choosereport.ivp/list"), "href=\"(asset.ivp/tree)\"").Groups[1].Value);
            var action = "asset.ivp/excel";
            var fields = PageForms.BrowserFields(tree, action).Where(f => f.Item1 != "excelformat").Append(("excelformat", "list"))
                .Concat(assets.Take(2).Select(a => ("typeids", Regex.Match(tree, $"name=\"typeids\" value=\"({a.TypeId})\"").Groups[1].Value)));
            var list = (await PageForms.IvpSheet(c, "/" + action + "?" + Query(fields))).SelectMany(r => r).Select(x => x.ToString().Trim()).ToList();
            Assert.Equal(new[] { "a" + tag, "b" + tag }, list.Where(x => x.EndsWith(tag) && !x.Contains("Type")));
            list = (await PageForms.IvpSheet(c, "/" + action + "?" + Query(PageForms.BrowserFields(tree, action)))).SelectMany(r => r).Select(x => x.ToString().Trim()).ToList();
            Assert.Equal(assets.Select(a => a.Name), list.Where(x => x.EndsWith(tag)));
        }

        [Fact]
        public void AssetDateFieldBetweenWithOnlyAStartDateFindsTheLaterAssetForAUserWestOfTheServer()
        {
            var (asset, key) = AssetWithFieldValue(FieldType.Date, new AssetFieldValue { DateValue = new DateTime(2024, 3, 5) });
            using var dc = new AlraNixDataContext();
            var condition = new AssetFieldDateFilterCondition(dc, key, "Date", TimeZoneInfo.FindSystemTimeZoneById("Etc/GMT+12"), "additional assettype");
            condition.Init(new NameValueCollection { ["ftt" + key] = "2", ["flt1" + key] = "01.03.2024" });
            Assert.Equal(new[] { asset }, condition.Filter(dc.Assets).Select(a => a.Id).ToArray());
        }

        [Fact]
        public void AssetStringFieldContainingTextWithAnAmpersandFindsTheAssetHoldingIt()
        {
            var (asset, key) = AssetWithFieldValue(FieldType.String, new AssetFieldValue { Value = "R&D lab" });
            using var dc = new AlraNixDataContext();
            var condition = new AssetFieldStringFilterCondition(dc, key, "Text", "additional assettype");
            condition.Init(new NameValueCollection { ["ftt" + key] = "1", ["flt" + key] = "R&D" });
            Assert.Equal(new[] { asset }, condition.Filter(dc.Assets).Select(a => a.Id).ToArray());
        }

        /// <summary>A new asset type with one field of the given type and an asset holding the value in it; returns the asset's id and the field's filter key as the asset list builds it.</summary>
        private (int, string) AssetWithFieldValue(FieldType type, AssetFieldValue value)
        {
            // The program's start sets the connection string.
            _ = web.Services;
            var tag = Guid.NewGuid().ToString("N")[..8];
            var field = new AssetTypeField { AssetType = new AssetType { Name = "Field " + tag }, NameXml = new XElement("Language", new XElement("En", "F" + tag)), FieldTypeId = (int)type, SortOrder = "1|0" };
            value.AssetTypeField = field;
            var asset = new Asset { AssetType = field.AssetType, Name = tag, Breadcrumbs = tag, OwnerId = 1, Created = DateTime.Now, Data = new XElement("data"), AssetFieldValues = { value } };
            using (var dc = new AlraNixDataContext())
            {
                dc.Assets.Add(asset);
                dc.SaveChanges();
            }
            return (asset.Id, "Data_" + asset.TypeId + "_" + field.Id);
        }

        /// <summary>The task report reset, filtered on its Filter page to the tasks named with the mark; returns the Grouping form it links.</summary>
        private static async System.Threading.Tasks.Task<string> GroupingOfTheReport(HttpClient c, string mark)
        {
            var page = await c.GetStringAsync("/taskreport.ivp/list?reset=true");
            var filter = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(taskreport.ivp/loadfilter)\"").Groups[1].Value);
            var action = "taskreport.ivp/list";
            page = await c.GetStringAsync("/" + action + "?" + Query(PageForms.BrowserFields(filter, action).Select(f => f.Item1 == "fttname" ? (f.Item1, "1") : f.Item1 == "fltname" ? (f.Item1, mark) : f)));
            return await c.GetStringAsync("/" + Regex.Match(page, "href=\"([^\"]+)\">Grouping<").Groups[1].Value);
        }

        [Fact]
        public async Task TaskReportGroupedByStatusOnItsGroupingFormShowsEachStatusWithItsCount()
        {
            var c = await web.SignedIn();
            var mark = "grp" + Guid.NewGuid().ToString("N")[..8];
            var ids = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                var r = await PageForms.SaveTask(c, 0, new Dictionary<string, string> { ["Name"] = mark + " " + i });
                ids.Add(int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"View/(\d+)").Groups[1].Value));
            }
            using (var dc = new AlraNixDataContext())
            {
                dc.Tasks.Find(ids[0])!.StatusId = 1;
                dc.Tasks.Find(ids[1])!.StatusId = 1;
                dc.Tasks.Find(ids[2])!.StatusId = 2;
                dc.SaveChanges();
            }
            try
            {
                var action = "taskreport.ivp/list";
                var group = await GroupingOfTheReport(c, mark);
                Assert.Contains("<option value=\"Status\">", group);
                var page = await c.GetStringAsync("/" + action + "?" + Query(PageForms.BrowserFields(group, action).Where(f => f.Item1 != "tb_group_field").Append(("tb_group_field", "Status"))));
                Assert.Equal(new[] { "New (Group total: 2)", "In progress (Group total: 1)" }, Regex.Matches(page, "<li>([^<]*\\(Group total[^<]*)</li>").Select(m => m.Groups[1].Value).ToArray());
            }
            finally
            {
                await c.GetStringAsync("/taskreport.ivp/list?reset=true");
            }
        }

        [Fact]
        public async Task TaskReportGroupedByCreatedPerWeekAndPerMonthShowsEachPeriodWithTasksAndItsCount()
        {
            var c = await web.SignedIn();
            var mark = "grd" + Guid.NewGuid().ToString("N")[..8];
            var days = new[] { new DateTime(2021, 3, 1, 12, 0, 0), new DateTime(2021, 3, 3, 12, 0, 0), new DateTime(2021, 3, 10, 12, 0, 0), new DateTime(2021, 4, 20, 12, 0, 0) };
            foreach (var day in days)
            {
                var r = await PageForms.SaveTask(c, 0, new Dictionary<string, string> { ["Name"] = mark });
                using var dc = new AlraNixDataContext();
                dc.Tasks.Find(int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"View/(\d+)").Groups[1].Value))!.Created = day;
                dc.SaveChanges();
            }
            try
            {
                var action = "taskreport.ivp/list";
                var group = await GroupingOfTheReport(c, mark);
                foreach (var (period, counts) in new[] { ("Week", new[] { "2", "1", "1" }), ("Month", new[] { "3", "1" }) })
                {
                    var code = Regex.Match(group, "<option value=\"(\\d+)\">" + period + "<").Groups[1].Value;
                    var page = await c.GetStringAsync("/" + action + "?" + Query(PageForms.BrowserFields(group, action).Where(f => f.Item1 != "tb_group_field" && f.Item1 != "tb_date_group").Append(("tb_group_field", "Created")).Append(("tb_date_group", code))));
                    Assert.Equal(counts, Regex.Matches(page, "<li>[^<]*\\(Group total: (\\d+)\\)</li>").Select(m => m.Groups[1].Value).ToArray());
                }
            }
            finally
            {
                await c.GetStringAsync("/taskreport.ivp/list?reset=true");
            }
        }
    }
}
