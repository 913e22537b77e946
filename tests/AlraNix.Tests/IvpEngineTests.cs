using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Task = System.Threading.Tasks.Task;
using AlraNix.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using NHaml;
using NHaml.Exceptions;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The .ivp framework (handler, controller factory, views) and the NHaml engine as the web program uses them.</summary>
    [Collection("web")]
    public class IvpEngineTests
    {
        private readonly WebFixture web;
        public IvpEngineTests(WebFixture web) => this.web = web;

        [Fact]
        public async Task StatusListShowsSeededStatusesSortedAndPaged()
        {
            var c = await web.SignedIn();
            var html = await c.GetStringAsync("/status.ivp/list?sort=SortOrder&dir=desc&pagesize=500");
            Assert.Contains("<table", html);
            Assert.True(html.IndexOf(">Closed<") < html.IndexOf(">In progress<") && html.IndexOf(">In progress<") < html.IndexOf(">New<"));
            var ids = Regex.Matches(await c.GetStringAsync("/status.ivp/list?sort=SortOrder&pagesize=500"), @"status\.ivp/view/(\d+)").Select(m => m.Groups[1].Value).ToList();
            html = await c.GetStringAsync("/status.ivp/list?sort=SortOrder&pagesize=2&page=2");
            Assert.Equal(ids.Skip(2).Take(2), Regex.Matches(html, @"status\.ivp/view/(\d+)").Select(m => m.Groups[1].Value));
            Assert.Contains("<b>2</b>", html);
        }

        [Fact]
        public async Task HandlerDispatchesIvpPathsOnlyAndAnswers404Or403OrLogOn()
        {
            var c = await web.SignedIn();
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/nosuchscreen.ivp/list")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/status.ivp/list/1/2/3")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/status.ivp")).StatusCode);
            // The .ivp classes are no MVC controllers.
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/Status/List")).StatusCode);
            var a = web.Client();
            var anon = await a.GetAsync("/status.ivp/list?from=anon");
            Assert.Equal(HttpStatusCode.Redirect, anon.StatusCode);
            Assert.EndsWith("/login/logon", anon.Headers.Location.ToString(), StringComparison.OrdinalIgnoreCase);
            var back = await a.PostAsync("/Login/LogOn", new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> { ["Login"] = "admin", ["Password"] = "admin" }));
            Assert.EndsWith("/status.ivp/list?from=anon", back.Headers.Location.ToString());
            var ajax = new HttpRequestMessage(HttpMethod.Get, "/status.ivp/list");
            ajax.Headers.Add("X-Requested-With", "XMLHttpRequest");
            Assert.Equal(HttpStatusCode.Forbidden, (await web.Client().SendAsync(ajax)).StatusCode);
        }

        [Fact]
        public async Task SavedEntityShowsEncodedInItsListAndAMissingRequiredFileIsRefused()
        {
            var c = await web.SignedIn();
            var name = "<b>ev&" + Guid.NewGuid().ToString("N")[..8] + "</b>";
            var r = await c.PostAsync("/evaluation.ivp/save", new MultipartFormDataContent { { new StringContent("0"), "id" }, { new StringContent(name), "Name" } });
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Matches(@"evaluation\.ivp/view/\d+$", r.Headers.Location.ToString());
            var list = await c.GetStringAsync("/evaluation.ivp/list?pagesize=500");
            Assert.Contains(WebUtility.HtmlEncode(name), list);
            Assert.DoesNotContain(name, list);
            var html = await (await c.PostAsync("/status.ivp/save", new MultipartFormDataContent { { new StringContent("0"), "id" }, { new StringContent("no icon"), "Name" } })).Content.ReadAsStringAsync();
            Assert.Contains("Image file not specified", html);
        }

        [Fact]
        public async Task TableScreenSearchesSortsPagesAndKeepsItsStateUntilReset()
        {
            var token = "tbl" + Guid.NewGuid().ToString("N")[..8];
            using (var scope = web.Services.CreateScope())
            {
                var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
                foreach (var n in new[] { "a", "c", "b" })
                    dc.EventLog.Add(new EventLog { Date = DateTime.Now, TypeId = 13, Name_EN = token + n, Name_RU = token + n, Description_EN = "", Description_RU = "" });
                dc.SubmitChanges();
            }
            var c = await web.SignedIn();
            var html = await c.GetStringAsync($"/eventlog.ivp/list?reset=true&tb_search={token}&tb_orderby=Name_EN%20desc&tb_pagesize=1&tb_page=2");
            Assert.Contains("Records: 3", html);
            Assert.Contains(">" + token + "b<", html);
            Assert.DoesNotContain(">" + token + "c<", html);
            Assert.Contains(">" + token + "a<", await c.GetStringAsync("/eventlog.ivp/list?tb_page=3"));
            Assert.Contains("No property or field", await c.GetStringAsync("/eventlog.ivp/list?tb_orderby=NoSuchField"));
            Assert.DoesNotContain("value=\"" + token, await c.GetStringAsync("/eventlog.ivp/list?reset=true"));
        }

        private static string Render(string dir, string template, string layout = null)
        {
            var t = new TemplateEngine().Compile(Path.Combine(dir, template), layout == null ? null : Path.Combine(dir, layout), dir, typeof(AlraNix.Web.Infrastructure.View.Template));
            var view = (AlraNix.Web.Infrastructure.View.Template)t.CreateInstance();
            view.ViewData["x"] = "<i>&";
            var w = new StringWriter();
            view.Render(w);
            return w.ToString();
        }

        [Fact]
        public async Task EachScreenIsLinkedFromTheMenuOrFromAPageTheMenuOpens()
        {
            var c = await web.SignedIn();
            var pages = new System.Collections.Generic.List<string>();
            var menu = Regex.Match(await c.GetStringAsync("/status.ivp/list"), "<ul class=\"menu\">(.*?)</ul>", RegexOptions.Singleline).Groups[1].Value;
            foreach (Match m in Regex.Matches(menu, "href=\"([^\"]+)\""))
                pages.Add(await Open(c, m.Groups[1].Value));
            // A new service's form (Services, Create, Save) links the service's parts.
            Assert.Contains(pages, p => p.Contains("href=\"service.ivp/create\""));
            var n = "menu" + Guid.NewGuid().ToString("N")[..8];
            var saved = await c.PostAsync("/service.ivp/save", new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> { ["id"] = "0", ["Name"] = n, ["Code"] = n }));
            pages.Add(await Open(c, saved.Headers.Location.ToString()));
            var links = pages.SelectMany(p => Regex.Matches(p, "href=\"([^\"]+)\"").Select(m => m.Groups[1].Value.Replace("&amp;", "&").TrimStart('/'))).Distinct().ToList();
            foreach (var screen in new[] { "dashboard.ivp/default", "savedfilter.ivp/filterslist", "taskrepeat.ivp/list", "questionnaire.ivp/list", "exporttemplate.ivp/list",
                "tasktypedesignerfield.ivp/list?typeid=", "companydesignerfield.ivp/list", "userdesignerfield.ivp/list", "servicelevel.ivp/list",
                "servicelevelrule.ivp/list", "asset.ivp/tree", "assettype.ivp/list", "assetlinktype.ivp/list", "assetzabbixprofile.ivp/list", "importmailaccount.ivp/list",
                "activedirectorysync.ivp/list", "smsgateway.ivp/view", "asteriskroute.ivp/list", "watermark.ivp/view", "extension.ivp/list", "updatesystem.ivp/view",
                "servicecompany.ivp/list?tb_serviceid=", "serviceasset.ivp/list/", "serviceescalationrule.ivp/list/", "workflowworkflowrule.ivp/list/", "recommendedaction.ivp/list?tb_workflowid=" })
            {
                var link = links.FirstOrDefault(l => l.StartsWith(screen, StringComparison.OrdinalIgnoreCase));
                Assert.True(link != null, screen + " is linked from no page the menu opens");
                await Open(c, link);
            }
        }

        [Fact]
        public async Task SavedCompanyFormLinksItsPartsWithTheirRows()
        {
            var c = await web.SignedIn();
            string Parts(string page) => string.Join(" ", Regex.Matches(page.Substring(page.IndexOf("parts</h2>")), "href=\"([^\"]+)\"").Select(m => m.Groups[1].Value.Replace("&amp;", "&")));
            var fields = PageForms.BrowserFields(await Open(c, "company.ivp/create"), "company.ivp/save").Where(f => f.Item1 != "Name").Append(("Name", "parts" + Guid.NewGuid().ToString("N")[..8]));
            var saved = await c.PostAsync("/company.ivp/save", new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
            var company = saved.Headers.Location?.ToString().Split('/').Last();
            // The seeded company holds admin; a new one holds nobody.
            Assert.Contains(">admin<", await Open(c, Parts(await Open(c, "company.ivp/view/1")).Split(' ')[0]));
            var links = Parts(await Open(c, "company.ivp/view/" + company)).Split(' ');
            Assert.Equal(new[] { "companyuser.ivp/list?tb_companyid=", "companydocument.ivp/list/", "companydocumentrule.ivp/list/", "companyquerytemplates.ivp/list/", "assetlink.ivp/companylink?tb_companyid=" }.Select(l => l + company), links);
            foreach (var link in links)
                Assert.DoesNotContain(">admin<", await Open(c, link));
        }

        private static async System.Threading.Tasks.Task<string> Open(HttpClient c, string href)
        {
            var r = await c.GetAsync(href.StartsWith("http") ? href : "/" + href.TrimStart('/'));
            Assert.True(r.StatusCode == HttpStatusCode.OK, href + " answers " + r.StatusCode);
            return await r.Content.ReadAsStringAsync();
        }

        [Fact]
        public void EngineRendersLayoutPartialsAttributesEncodingAndReportsTheBrokenLine()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "haml" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "layout.haml"), "!!!\n%html\n  %body\n    _\n");
                File.WriteAllText(Path.Combine(dir, "_row.haml"), "%td!= ViewData[\"x\"]\n");
                File.WriteAllText(Path.Combine(dir, "Page.haml"),
                    "%h1#top.title{@class = \"big\", title = ViewData[\"x\"], hidden = false} Hi #{ViewData[\"x\"]}\n%br\n- for (int i = 0; i < 2; i++)\n  - if (i == 0)\n    %p= ViewData[\"x\"]\n  - else\n    %tr\n      _ row\n-# silent\n/ note\n%a(href=\"u?q=#{ViewData[\"x\"]}\" checked)/\n:javascript\n  var a = \"#{1 + 1}\";\n");
                var html = Render(dir, "page.haml", "LAYOUT.haml");
                Assert.Equal("<!DOCTYPE html>\n<html>\n<body>\n<h1 class=\"title big\" id=\"top\" title=\"&lt;i&gt;&amp;\">Hi &lt;i&gt;&amp;</h1>\n<br />\n"
                    + "<p>&lt;i&gt;&amp;</p>\n<tr>\n<td><i>&</td>\n</tr>\n<!-- note -->\n<a href=\"u?q=&lt;i&gt;&amp;\" checked=\"checked\" />\n<script>\nvar a = \"2\";\n</script>\n</body>\n</html>\n", html);
                File.WriteAllText(Path.Combine(dir, "_row.haml"), "%td= ViewData[\"x\"]\n");
                Assert.Contains("<td>&lt;i&gt;&amp;</td>", Render(dir, "page.haml", "LAYOUT.haml"));
                File.WriteAllText(Path.Combine(dir, "broken.haml"), "%p ok\n\n- int n = \"text\";\n");
                var ex = Assert.Throws<TemplateCompilationException>(() => Render(dir, "broken.haml"));
                Assert.Contains(ex.CompilerResults.Errors, e => e.Line == 3 && e.Description.Contains("broken.haml"));
                File.WriteAllText(Path.Combine(dir, "nopartial.haml"), "%p\n  _ missing\n");
                Assert.Equal(2, Assert.Throws<TemplateCompilationException>(() => Render(dir, "nopartial.haml")).CompilerResults.Errors[0].Line);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public async Task ColumnsPageApplyKeepsOnlyTheTickedColumnsOfTheList()
        {
            var c = await web.SignedIn();
            var columns = await Open(c, Regex.Match(await Open(c, "user.ivp/list?reset=true"), "href=\"([^\"]+)\">Columns<").Groups[1].Value);
            var apply = Regex.Match(columns, "<form method=\"get\" action=\"([^\"]+)\"").Groups[1].Value;
            var ticked = PageForms.BrowserFields(columns, apply).Where(f => f.Item2 != "Login");
            var list = await Open(c, apply + "?" + string.Join("&", ticked.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            var again = await Open(c, "user.ivp/list");
            await Open(c, "user.ivp/list?reset=true");
            Assert.True(list.Contains(">Email</a>") && !list.Contains(">Login</a>"), list);
            Assert.DoesNotContain(">Login</a>", again);
        }
    }
}
