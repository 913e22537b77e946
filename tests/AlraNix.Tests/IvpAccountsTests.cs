using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>.ivp screens of companies, users, roles and permissions, as the administrator works them.</summary>
    [Collection("web")]
    public class IvpAccountsTests
    {
        private readonly WebFixture web;
        public IvpAccountsTests(WebFixture web) => this.web = web;

        private static string U() => Guid.NewGuid().ToString("N")[..8];

        private static Task<HttpResponseMessage> Post(HttpClient c, string url, params (string, string)[] form)
        {
            var d = new List<KeyValuePair<string, string>>();
            foreach (var (k, v) in form) d.Add(new(k, v));
            return c.PostAsync(url, new FormUrlEncodedContent(d));
        }

        private static async Task<string> Token(HttpClient c, string formUrl) =>
            Regex.Match(await c.GetStringAsync(formUrl), "name=\"AntiForgeryToken\" value=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>Saves a user through the user form; returns the response.</summary>
        private static async Task<HttpResponseMessage> SaveUser(HttpClient c, string login, int roleId, int companyId = 1)
        {
            var f = new List<(string, string)> { ("AntiForgeryToken", await Token(c, "/user.ivp/create")), ("Name", "U " + login),
                ("Login", login), ("Email", login + "@x.io"), ("CompanyId", companyId.ToString()), ("RoleId", roleId.ToString()), ("password", "Pw12345678") };
            return await Post(c, "/user.ivp/save", f.ToArray());
        }

        /// <summary>What a browser posts from the page's form with the given action: the inputs with their values, checked
        /// boxes, each select's chosen (else first) option; then the fields the user fills in.</summary>
        private static FormUrlEncodedContent FormOf(string html, string action, params (string, string)[] filled)
        {
            var fields = PageForms.BrowserFields(html, action).Where(f => !filled.Any(x => x.Item1 == f.Item1)).Concat(filled);
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        }

        /// <summary>Reads the captcha image as a visitor does: per letter place, the ink of its most frequent colour is
        /// matched against the letters A-Z of the image's 5x7 block font, turned and shifted within the drawn range.</summary>
        private static string ReadCaptcha(byte[] png, int letters = 6)
        {
            using var img = Image.Load<Rgba32>(png);
            var font = (string)typeof(SixLaborsCaptcha.Core.SixLaborsCaptchaModule).GetField("Glyphs", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
            var glyph = Enumerable.Range(0, 36).Select(g => Enumerable.Range(0, 35).Select(k => (Convert.ToInt32(font.Substring(g * 14 + k / 5 * 2, 2), 16) & (0x10 >> k % 5)) != 0).ToArray()).ToArray();
            var px = Enumerable.Range(0, img.Width * img.Height).Select(i => (x: i % img.Width, y: i / img.Width, c: img[i % img.Width, i / img.Width])).ToList();
            var paper = px.GroupBy(p => p.c).OrderByDescending(g => g.Count()).First().Key;
            float s = Math.Min(img.Height * 0.6f / 7, img.Width / (letters * 6.5f)), w = img.Width / (float)letters, dh = (img.Height - 7 * s) / 4;
            var text = "";
            for (var i = 0; i < letters; i++)
            {
                var near = px.Where(p => p.c != paper && Math.Abs(p.x + 0.5f - w * (i + 0.5f)) < 4.5f * s).ToList();
                var color = near.GroupBy(p => p.c).OrderByDescending(g => g.Count()).First().Key;
                var ink = near.Where(p => p.c == color).ToList();
                var best = (score: double.MinValue, letter: '?');
                for (var a = -0.3; a <= 0.3; a += 0.025)
                    for (var cy = img.Height / 2f - dh; cy <= img.Height / 2f + dh; cy += 1)
                    {
                        var at = ink.Select(p =>
                        {
                            double dx = p.x + 0.5 - w * (i + 0.5f), dy = p.y + 0.5 - cy;
                            int col = (int)Math.Floor((dx * Math.Cos(a) + dy * Math.Sin(a)) / s + 2.5), row = (int)Math.Floor((dy * Math.Cos(a) - dx * Math.Sin(a)) / s + 3.5);
                            return col >= 0 && col < 5 && row >= 0 && row < 7 ? row * 5 + col : -1;
                        }).ToList();
                        for (var g = 10; g < 36; g++)
                        {
                            var hit = at.Where(k => k >= 0 && glyph[g][k]).ToList();
                            var score = 2 * hit.Count - at.Count - (glyph[g].Count(b => b) - hit.Distinct().Count()) * s * s;
                            if (score > best.score) best = (score, (char)('A' + g - 10));
                        }
                    }
                text += best.letter;
            }
            return text;
        }

        private static int IdFrom(HttpResponseMessage r) => int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);

        [Fact]
        public async Task Screens_open_by_controller_name_without_action()
        {
            var c = await web.SignedIn();
            foreach (var s in new[] { "role", "status", "priority", "asset", "company", "user", "service", "role.ivp/list?pagesize=0", "role.ivp/list?clearfilter=1" })
                Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/" + (s.Contains('/') ? s : s + ".ivp"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/nosuchscreen.ivp")).StatusCode);
        }

        [Fact]
        public async Task Company_is_created_edited_given_user_and_field_found_and_deleted()
        {
            var c = await web.SignedIn();
            var n = "Co" + U();
            var r = await Post(c, "/company.ivp/save", ("name", n), ("phone", "123"));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            var id = IdFrom(r);
            await Post(c, "/company.ivp/save", ("id", id.ToString()), ("name", n + "x"));
            Assert.Contains(n + "x", await c.GetStringAsync("/company.ivp/view/" + id));
            Assert.Contains(n + "x", await c.GetStringAsync("/company.ivp/list?search=" + n + "x"));
            Assert.DoesNotContain(n + "x", await c.GetStringAsync("/company.ivp/list?search=zz" + U()));

            var f = await (await Post(c, "/companyfield.ivp/save", ("json", "1"), ("Name", "F" + n), ("FieldTypeId", "1"), ("SortOrder", "1"))).Content.ReadAsStringAsync();
            Assert.Matches("\"Id\":[1-9]", f);
            var login = "cu" + U();
            Assert.Equal(HttpStatusCode.Redirect, (await SaveUser(c, login, 3, id)).StatusCode);
            Assert.Contains(login, await c.GetStringAsync("/company.ivp/companyusers/" + id));

            await Post(c, "/company.ivp/delete", ("id", id.ToString()));
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/company.ivp/view/" + id)).StatusCode);
        }

        [Fact]
        public async Task Executors_are_limited_by_plan_archived_free_a_seat_and_phone_is_required()
        {
            var c = await web.SignedIn();
            var made = new List<int>();
            string refused = null;
            for (var i = 0; i < 4 && refused == null; i++)
            {
                var r = await SaveUser(c, "ex" + U(), 2);
                if (r.StatusCode == HttpStatusCode.Redirect) made.Add(IdFrom(r));
                else refused = await r.Content.ReadAsStringAsync();
            }
            Assert.Contains("Exceeded limit of executors", refused);
            var t = await Token(c, "/user.ivp/create");
            foreach (var id in made)
                Assert.Contains("\"IsArchive\":true", await (await Post(c, "/user.ivp/save", ("json", "1"), ("AntiForgeryToken", t), ("id", id.ToString()), ("IsArchive", "true"))).Content.ReadAsStringAsync());
            var ok = await SaveUser(c, "ex" + U(), 2);
            Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
            var uid = IdFrom(ok).ToString();

            Assert.Contains("\"IsOK\":false", await (await Post(c, "/user.ivp/savephone", ("userid", uid), ("phonenumber", ""))).Content.ReadAsStringAsync());
            Assert.Contains("\"IsOK\":true", await (await Post(c, "/user.ivp/savephone", ("userid", uid), ("phonenumber", "+79001234567"))).Content.ReadAsStringAsync());
            Assert.Contains("79001234567", await c.GetStringAsync("/user.ivp/phones/" + uid));
            await Post(c, "/user.ivp/save", ("json", "1"), ("AntiForgeryToken", await Token(c, "/user.ivp/create")), ("id", uid), ("IsArchive", "true"));
        }

        [Fact]
        public async Task Role_permission_decides_which_screens_its_user_sees()
        {
            var c = await web.SignedIn();
            var form = await c.GetStringAsync("/role.ivp/create");
            var pid = Regex.Match(form, "value=\"(\\d+)\" />\\s*viewusers\\s").Groups[1].Value;
            var t = Regex.Match(form, "name=\"AntiForgeryToken\" value=\"([^\"]*)\"").Groups[1].Value;
            var rn = "R" + U();
            var r = await Post(c, "/role.ivp/save", ("AntiForgeryToken", t), ("Name", rn), ("TypeId", "2"), ("pid", pid));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Contains(rn, await c.GetStringAsync("/user.ivp/roles"));
            var login = "ru" + U();
            Assert.Equal(HttpStatusCode.Redirect, (await SaveUser(c, login, IdFrom(r))).StatusCode);

            var u = await web.SignedIn(login, "Pw12345678");
            Assert.Equal(HttpStatusCode.OK, (await u.GetAsync("/user.ivp/list")).StatusCode);
            foreach (var s in new[] { "/role.ivp/list", "/service.ivp/list", "/status.ivp/list", "/user.ivp/create" })
                Assert.Equal(HttpStatusCode.Forbidden, (await u.GetAsync(s)).StatusCode);
        }
        [Fact]
        public async Task Service_is_created_under_another_given_user_group_and_type_and_copied()
        {
            var c = await web.SignedIn();
            var n = "S" + U();
            var parent = IdFrom(await Post(c, "/service.ivp/save", ("Name", n), ("Code", n), ("Enabled", "true")));
            var r = await Post(c, "/service.ivp/save", ("Name", n + "c"), ("Code", n + "c"), ("Enabled", "true"), ("ParentId", parent.ToString()));
            var id = IdFrom(r).ToString();
            Assert.Contains(n + " / " + n + "c", await c.GetStringAsync("/service.ivp/view/" + id));
            Assert.Contains("\"IsOK\":true", await (await Post(c, "/serviceuser.ivp/addusers", ("uids", "1"), ("serviceid", id))).Content.ReadAsStringAsync());
            var g = Regex.Match(await (await Post(c, "/workflowexecutorgroup.ivp/save", ("json", "1"), ("Name", "G" + n))).Content.ReadAsStringAsync(), "\"Id\":(\\d+)").Groups[1].Value;
            Assert.Contains("G" + n, await (await Post(c, "/serviceexecutorgroup.ivp/addgroups", ("groupsids", g), ("serviceid", id))).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/servicetasktype.ivp/list/" + parent)).StatusCode);
            Assert.Contains("value=\"1\"", await (await Post(c, "/servicetasktype.ivp/addselectedtasktypes", ("ids[]", "1"), ("serviceid", id))).Content.ReadAsStringAsync());

            var copy = await Post(c, "/service.ivp/copyservice", ("id", id), ("newname", n + "k"), ("newcode", n + "k"), ("copysettings", "true"));
            Assert.Equal(HttpStatusCode.Redirect, copy.StatusCode);
            var cid = IdFrom(copy).ToString();
            Assert.NotEqual(id, cid);
            Assert.Contains("G" + n, await c.GetStringAsync("/serviceexecutorgroup.ivp/list/" + cid));
        }

        [Fact]
        public async Task Company_made_from_the_create_form_is_in_the_list()
        {
            var c = await web.SignedIn();
            var n = "Co" + U();
            Assert.Contains("href=\"company.ivp/create\"", await c.GetStringAsync("/company.ivp/list"));
            var r = await c.PostAsync("/company.ivp/save", FormOf(await c.GetStringAsync("/company.ivp/create"), "company.ivp/save", ("Name", n)));
            Assert.Contains("company.ivp/view/" + IdFrom(r) + "\"", await c.GetStringAsync("/company.ivp/list?tb_search=" + n));
            await c.GetStringAsync("/company.ivp/list?tb_search=");
        }

        [Fact]
        public async Task Company_field_is_designed_in_a_group_and_listed()
        {
            var c = await web.SignedIn();
            var n = "Cf" + U();
            Assert.Contains("href=\"companydesignerfield.ivp/create\"", await c.GetStringAsync("/companydesignerfield.ivp/list"));
            await c.PostAsync("/companydesignerfield.ivp/save", FormOf(await c.GetStringAsync("/companydesignerfield.ivp/create"), "companydesignerfield.ivp/save", ("Name", n + "g"), ("FieldTypeId", "10")));
            var gid = Regex.Match(await c.GetStringAsync("/companydesignerfield.ivp/list"), "view/(\\d+)\">Edit</a>\\s*</td>\\s*<td>[^<]*</td>\\s*<td>" + n + "g<").Groups[1].Value;
            await c.PostAsync("/companydesignerfield.ivp/save", FormOf(await c.GetStringAsync("/companydesignerfield.ivp/ajaxcreate"), "companydesignerfield.ivp/save", ("Name", n), ("ContainerId", gid)));
            Assert.Contains("<td>" + n + "</td>", await c.GetStringAsync("/companydesignerfield.ivp/groupeditor/" + gid));
            var fields = await c.GetStringAsync("/companyfield.ivp/list");
            Assert.Contains("<td>" + n + "g</td>", fields);
            Assert.Contains("<td>" + n + "</td>", fields);
        }

        [Fact]
        public async Task Visitor_sends_a_request_with_the_captcha_read_off_its_image()
        {
            var v = web.Client();
            Assert.Contains("href=\"registertask.ivp\"", await v.GetStringAsync("/Login/LogOn"));
            var page = await v.GetStringAsync("/registertask.ivp");
            Assert.Contains("<img src=\"Captcha\"", page);
            var n = "Pub" + U();
            HttpResponseMessage r = null;
            // A visitor who misreads the image asks for another, as a user would.
            for (var i = 0; i < 3 && r?.StatusCode != HttpStatusCode.Redirect; i++)
                r = await v.PostAsync("/registertask.ivp/save", FormOf(page, "registertask.ivp/save", ("Name", n), ("description", "help"), ("captcha", ReadCaptcha(await v.GetByteArrayAsync("/Captcha")))));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            using var dc = new AlraNix.Domain.Models.AlraNixDataContext();
            Assert.True(dc.Tasks.Any(t => t.Name == n));
        }

        [Fact]
        public async Task Visitor_registers_with_the_company_key_and_signs_in()
        {
            var c = await web.SignedIn();
            var key = "K" + U();
            var co = await c.PostAsync("/company.ivp/save", FormOf(await c.GetStringAsync("/company.ivp/create"), "company.ivp/save", ("Name", "Co" + key), ("CustomerKey", key), ("DefaultRoleId", "3")));
            Assert.Equal(HttpStatusCode.Redirect, co.StatusCode);
            var v = web.Client();
            Assert.Contains("href=\"registeruser.ivp\"", await v.GetStringAsync("/Login/LogOn"));
            var page = await v.GetStringAsync("/registeruser.ivp");
            Assert.Equal("Name Login Email Password customerkey captcha", string.Join(" ", Regex.Matches(page[page.IndexOf("action=\"registeruser.ivp/save\"")..], "name=\"([^\"]+)\"").Select(m => m.Groups[1].Value)));
            var login = "rg" + U();
            HttpResponseMessage r = null;
            for (var i = 0; i < 3 && r?.StatusCode != HttpStatusCode.Redirect; i++)
                r = await v.PostAsync("/registeruser.ivp/save", FormOf(page, "registeruser.ivp/save", ("Name", "R " + login), ("Login", login), ("Email", login + "@x.io"),
                    ("Password", "Pw12345678"), ("customerkey", key), ("captcha", ReadCaptcha(await v.GetByteArrayAsync("/Captcha")))));
            Assert.EndsWith("registeruser.ivp/success", r.Headers.Location!.ToString());
            await web.SignedIn(login, "Pw12345678");
        }

        [Fact]
        public async Task Repeat_rule_is_saved_in_the_users_own_time_zone()
        {
            var c = await web.SignedIn();
            var form = await c.GetStringAsync("/taskrepeat.ivp/create");
            // The administrator has no zone of his own: his is the program's time zone.
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.Contains("<option value=\"" + dc.Settings.Single(s => s.Key == "TimeZone").Value + "\" selected", form);
            var r = await c.PostAsync("/taskrepeat.ivp/save", FormOf(form, "taskrepeat.ivp/save"));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Contains("taskrepeat.ivp/view/" + IdFrom(r) + "\"", await c.GetStringAsync("/taskrepeat.ivp/list"));
        }

        /// <summary>The page's last link with the given text (past the menu), as the browser asks for it (no fragment).</summary>
        private static string Link(string html, string text) =>
            "/" + WebUtility.HtmlDecode(Regex.Matches(html, "href=\"([^\"]*)\"[^>]*>" + text + "</a>").Last().Groups[1].Value).Split('#')[0];

        /// <summary>A company made from the company form; returns its page.</summary>
        private async Task<(HttpClient c, int id, string page)> CompanyPage()
        {
            var c = await web.SignedIn();
            var id = IdFrom(await c.PostAsync("/company.ivp/save", FormOf(await c.GetStringAsync("/company.ivp/create"), "company.ivp/save", ("Name", "Co" + U()))));
            return (c, id, await c.GetStringAsync("/company.ivp/view/" + id));
        }

        [Fact]
        public async Task Users_Create_of_company_and_service_opens_the_forms_that_keep_the_user_rules()
        {
            var (c, id, page) = await CompanyPage();
            var users = Link(page, "Users");
            var form = await c.GetStringAsync(Link(await c.GetStringAsync(users), "Create"));
            Assert.Equal(id.ToString(), PageForms.Val(form, "CompanyId"));
            var dup = await c.PostAsync("/user.ivp/save", FormOf(form, "user.ivp/save", ("Name", "Dup"), ("Login", "admin"), ("Email", "d" + U() + "@x.io"), ("RoleId", "3"), ("password", "Pw12345678")));
            Assert.Contains("Unique login", await dup.Content.ReadAsStringAsync());
            var login = "cu" + U();
            var uid = IdFrom(await c.PostAsync("/user.ivp/save", FormOf(form, "user.ivp/save", ("Name", "U " + login), ("Login", login), ("Email", login + "@x.io"), ("RoleId", "3"), ("password", "Pw12345678"))));
            Assert.Contains("href=\"user.ivp/view/" + uid + "\"", await c.GetStringAsync(users));
            var mine = await c.GetStringAsync(Link(await c.GetStringAsync("/company.ivp/view/1"), "Users"));
            Assert.Contains("name=\"id\" value=\"1\"", mine);
            Assert.Contains("Cannot delete yourself", await (await c.PostAsync("/user.ivp/delete", FormOf(mine, "user.ivp/delete", ("id", "1")))).Content.ReadAsStringAsync());

            var members = Link(await c.GetStringAsync("/service.ivp/view/1"), "Users");
            var add = await c.GetStringAsync(Link(await c.GetStringAsync(members), "Create"));
            Assert.Contains("\"IsOK\":true", await (await c.PostAsync("/serviceuser.ivp/addusers", FormOf(add, "serviceuser.ivp/addusers", ("uids", uid.ToString())))).Content.ReadAsStringAsync());
            Assert.Contains("href=\"user.ivp/view/" + uid + "\"", await c.GetStringAsync(members));
        }

        [Fact]
        public async Task Company_document_is_uploaded_with_its_file_and_read_back()
        {
            var (c, id, page) = await CompanyPage();
            var form = await c.GetStringAsync(Link(await c.GetStringAsync(Link(page, "Documents")), "Create"));
            var file = Regex.Match(form, "<input[^>]*type=\"file\"[^>]*>").Value;
            var post = new MultipartFormDataContent();
            foreach (var (k, v) in PageForms.BrowserFields(form, "companydocument.ivp/save").Where(f => f.Item1 != "NameFromUser").Append(("NameFromUser", "Contract")))
                post.Add(new StringContent(v), k);
            post.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("signed text")), PageForms.Attr(file, "name"), "contract.txt");
            var r = await c.PostAsync("/companydocument.ivp/save", post);
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Contains("companydocument.ivp/view/" + IdFrom(r) + "\"", await c.GetStringAsync(Link(page, "Documents")));
            var view = await c.GetStringAsync("/companydocument.ivp/view/" + IdFrom(r));
            Assert.Equal("signed text", await c.GetStringAsync(Link(view, "contract.txt")));
        }

        [Fact]
        public async Task Company_document_rule_is_saved_with_its_services_and_task_types()
        {
            var (c, id, page) = await CompanyPage();
            var rules = Link(page, "Document rules");
            var create = Link(await c.GetStringAsync(rules), "Create");
            var none = await c.GetStringAsync(create);
            Assert.Contains("Validation document error", await (await c.PostAsync("/companydocumentrule.ivp/save", FormOf(none, "companydocumentrule.ivp/save"))).Content.ReadAsStringAsync());
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                dc.CompanyDocuments.Add(new AlraNix.Domain.Models.CompanyDocument { CompanyId = id, CompanyDocumentTypeId = 2, Name = "c.txt", NameFromUser = "Contract", IsActive = true, CreatorId = 1, EditorId = 1,
                    Created = DateTime.Now, Changed = DateTime.Now, CompanyDocumentFile = new AlraNix.Domain.Models.CompanyDocumentFile { File = new byte[] { 1 } } });
                dc.SaveChanges();
            }
            var form = await c.GetStringAsync(create);
            var row = await c.GetStringAsync("/" + Regex.Match(form, "fetch\\(&#39;([^&]*)&#39;").Groups[1].Value + "0");
            var fields = PageForms.BrowserFields(form, "companydocumentrule.ivp/save").Concat(PageForms.BrowserFields("<form>" + row + "</form>"))
                .Where(f => !new[] { "IsAllService", "IsAllTaskType", "details[0].IsUnlimited", "details[0].Count", "details[0].TaskTypeId", "details[0].PeriodTypeId" }.Contains(f.Item1))
                .Concat(new[] { ("ServiceIds", "1"), ("details[0].TaskTypeId", "1"), ("details[0].Count", "5"), ("details[0].PeriodTypeId", "4") });
            var r = await c.PostAsync("/companydocumentrule.ivp/save", PageForms.Form(fields.ToArray()));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            var view = await c.GetStringAsync(r.Headers.Location!.PathAndQuery);
            Assert.Matches("<option value=\"1\" selected=\"selected\">General support</option>", view);
            Assert.Contains("name=\"details[0].Count\" value=\"5\"", view);
            Assert.Matches("name=\"details\\[1\\].TaskTypeId\">\\s*<option value=\"0\" selected", view);
            Assert.DoesNotContain("name=\"details[2]", view);
            // The rule list's Delete selected takes the rule off.
            var ruleId = int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);
            var list = await c.GetStringAsync(rules);
            var delete = WebUtility.HtmlDecode(Regex.Match(list, "action=\"(companydocumentrule.ivp/delete[^\"]*)\"").Groups[1].Value);
            var left = await (await c.PostAsync("/" + delete, PageForms.Form(PageForms.BrowserFields(list, delete).Append(("id", ruleId.ToString())).ToArray()))).Content.ReadAsStringAsync();
            Assert.Contains("action=\"companydocumentrule.ivp/list/" + id + "\"", left);
            Assert.DoesNotContain("name=\"id\" value=\"" + ruleId + "\"", left);
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext()) Assert.False(dc.CompanyDocumentRules.Any(x => x.Id == ruleId));
        }

        [Fact]
        public async Task Query_template_is_added_to_a_company_and_removed()
        {
            var (c, id, page) = await CompanyPage();
            var n = "Q" + U();
            // A query form template (type 6), which the template form offers on the Professional and Enterprise plans only.
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                dc.NotificationTemplates.Add(new AlraNix.Domain.Models.NotificationTemplate { TypeId = 6, NameXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", n)), SubjectXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", n)), MessageXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", n)) });
                dc.SaveChanges();
            }
            var list = await c.GetStringAsync(Link(page, "Query templates"));
            var add = await c.GetStringAsync(Link(list, "Add templates"));
            var tid = Regex.Match(add, "<option value=\"(\\d+)\">" + n + "<").Groups[1].Value;
            list = await (await c.PostAsync("/companyquerytemplates.ivp/addselectedtemplates", FormOf(add, "companyquerytemplates.ivp/addselectedtemplates", ("ids[]", tid)))).Content.ReadAsStringAsync();
            var row = Regex.Match(list, "value=\"(\\d+)\" />\\s*" + n).Groups[1].Value;
            Assert.NotEqual("", row);
            list = await (await c.PostAsync("/companyquerytemplates.ivp/deletetemplates", FormOf(list, "companyquerytemplates.ivp/deletetemplates", ("ids[]", row)))).Content.ReadAsStringAsync();
            Assert.DoesNotContain(n, list);
            Assert.Contains(n, await c.GetStringAsync(Link(list, "Add templates")));
        }

        [Fact]
        public async Task Service_members_sorted_by_their_Role_header_keep_their_rows()
        {
            var c = await web.SignedIn();
            var members = Link(await c.GetStringAsync("/service.ivp/view/1"), "Users");
            var asc = await c.GetStringAsync(Link(await c.GetStringAsync(members), "Role"));
            Assert.Contains("href=\"user.ivp/view/1\"", asc);
            // descending, the administrator's role comes last: past the first page once the service has more than a page of members
            Assert.Matches("href=\"user.ivp/view/\\d+\"", await c.GetStringAsync(Link(asc, "Role")));
        }

        [Fact]
        public async Task Service_executors_are_offered_by_the_execute_permission_the_code_names_by_id()
        {
            var c = await web.SignedIn();
            Assert.Contains("Administrator", await c.GetStringAsync("/complexorderexecutor.ivp/selectlist?tb_serviceid=1"));
        }

        [Fact]
        public async Task Company_form_sets_its_manager_and_deputy_and_keeps_them()
        {
            var (c, id, page) = await CompanyPage();
            var login = "dep" + U();
            await SaveUser(c, login, 3);
            page = await c.GetStringAsync("/company.ivp/view/" + id);
            var deputy = Regex.Match(page, "<option value=\"(\\d+)\">U " + login + "<").Groups[1].Value;
            await c.PostAsync("/company.ivp/save", FormOf(page, "company.ivp/save", ("managerid", "1"), ("substitutesids", deputy)));
            // The deputy becomes the manager and the manager the deputy; the form then shows them and a save keeps them.
            await c.PostAsync("/company.ivp/save", FormOf(await c.GetStringAsync("/company.ivp/view/" + id), "company.ivp/save", ("managerid", deputy), ("substitutesids", "1")));
            await c.PostAsync("/company.ivp/save", FormOf(await c.GetStringAsync("/company.ivp/view/" + id), "company.ivp/save"));
            using var dc = new AlraNix.Domain.Models.AlraNixDataContext();
            Assert.Equal(new[] { (int.Parse(deputy), false), (1, true) }, dc.CompanyManagers.Where(m => m.CompanyId == id).OrderBy(m => m.IsSubstitute).AsEnumerable().Select(m => (m.UserId, m.IsSubstitute)));
        }

        [Fact]
        public async Task Company_and_user_fields_are_filled_on_their_forms_kept_through_later_saves_and_shown_again()
        {
            var (c, id, _) = await CompanyPage();
            var n = "Fv" + U();
            foreach (var designer in new[] { "companydesignerfield", "userdesignerfield" })
                foreach (var (name, type) in new[] { (n, "1"), ("D" + n, "3") })
                    await c.PostAsync($"/{designer}.ivp/save", FormOf(await c.GetStringAsync($"/{designer}.ivp/create"), $"{designer}.ivp/save", ("Name", name), ("FieldTypeId", type)));
            var uid = IdFrom(await SaveUser(c, "fu" + U(), 3));
            async Task<string> Save(string form, string action, params (string, string)[] filled)
            {
                await c.PostAsync("/" + action, FormOf(await c.GetStringAsync(form), action, filled));
                return await c.GetStringAsync(form);
            }
            string Field(string html, string prefix = "") => Regex.Match(html, "<label for=\"(field\\d+)\">" + prefix + n + "<").Groups[1].Value;
            // A client company's form offers every company field; saved as another type (whose form offers only the
            // fields that stand for main attributes) and back, it keeps the value.
            var co = "/company.ivp/view/" + id;
            var field = Field(await Save(co, "company.ivp/save", ("TypeId", "3")));
            await Save(co, "company.ivp/save", (field, "c" + n));
            await Save(co, "company.ivp/save", ("TypeId", "1"));
            Assert.Equal("c" + n, PageForms.Val(await Save(co, "company.ivp/save", ("TypeId", "3")), field));
            var user = "/user.ivp/view/" + uid;
            field = Field(await c.GetStringAsync(user));
            await Save(user, "user.ivp/save", (field, "u" + n));
            Assert.Equal("u" + n, PageForms.Val(await Save(user, "user.ivp/save"), field));
            // A Date field filled in English (as its date-time input posts it) shows the same date in Russian and
            // keeps it through saves in both languages.
            async Task Language(string page, string lang) =>
                await c.SendAsync(new HttpRequestMessage(HttpMethod.Get, Link(await c.GetStringAsync(page), lang)) { Headers = { Referrer = new Uri(c.BaseAddress!, page) } });
            try
            {
                foreach (var page in new[] { co, user })
                {
                    var action = page.Split('/')[1] + "/save";
                    var date = Field(await c.GetStringAsync(page), "D");
                    await Save(page, action, (date, "2026-11-05T10:00"));
                    foreach (var lang in new[] { "Русский", "English" })
                    {
                        await Language(page, lang);
                        Assert.Equal("2026-11-05T10:00", PageForms.Val(await Save(page, action), date));
                    }
                }
            }
            finally
            {
                await Language(co, "English");
            }
        }

        [Fact]
        public async Task Company_document_rule_list_shows_the_rules_document_services_and_counts()
        {
            var (c, id, page) = await CompanyPage();
            var doc = "Contract " + U();
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                dc.CompanyDocuments.Add(new AlraNix.Domain.Models.CompanyDocument { CompanyId = id, CompanyDocumentTypeId = 2, Name = "c.txt", NameFromUser = doc, IsActive = true, CreatorId = 1, EditorId = 1,
                    Created = DateTime.Now, Changed = DateTime.Now, CompanyDocumentFile = new AlraNix.Domain.Models.CompanyDocumentFile { File = new byte[] { 1 } } });
                dc.SaveChanges();
            }
            var rules = Link(page, "Document rules");
            var form = await c.GetStringAsync(Link(await c.GetStringAsync(rules), "Create"));
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync("/companydocumentrule.ivp/save", FormOf(form, "companydocumentrule.ivp/save"))).StatusCode);
            var list = await c.GetStringAsync(rules);
            Assert.Matches(">" + doc + "</a></td>\\s*<td><a[^>]*>All</a></td>\\s*<td><a[^>]*>All types<br/></a></td>\\s*<td><a[^>]*>Unlimited<br/></a></td>", list);
            Assert.Contains("value=\"TaskTypes\"", await c.GetStringAsync(Link(list, "Columns")));
        }

        [Fact]
        public async Task User_list_Ad_guid_filter_lists_the_users_it_matches()
        {
            var c = await web.SignedIn();
            var uid = IdFrom(await SaveUser(c, "ad" + U(), 3));
            var guid = Guid.NewGuid().ToString();
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                dc.Users.Find(uid)!.ADGuid = Guid.Parse(guid);
                dc.SaveChanges();
            }
            var filter = await c.GetStringAsync(Link(await c.GetStringAsync("/user.ivp/list"), "Filter"));
            var fields = PageForms.BrowserFields(filter, "user.ivp/list").Where(f => f.Item1 != "fttADGuid" && f.Item1 != "fltADGuid").Append(("fttADGuid", "1")).Append(("fltADGuid", guid));
            var list = await c.GetStringAsync("/user.ivp/list?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            await c.GetStringAsync(Link(filter, "Reset"));
            Assert.Single(Regex.Matches(list, "name=\"id\" value="));
            Assert.Contains("name=\"id\" value=\"" + uid + "\"", list);
        }

        [Fact]
        public async Task User_list_phone_not_equal_filter_drops_a_user_who_has_that_phone_and_another()
        {
            var c = await web.SignedIn();
            var uid = IdFrom(await SaveUser(c, "ph" + U(), 3));
            var (phone, mobile) = ("71" + Random.Shared.Next(10000000, 99999999), "72" + Random.Shared.Next(10000000, 99999999));
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                dc.UserPhones.Add(new AlraNix.Domain.Models.UserPhone { UserId = uid, Phone = phone, IsMain = false });
                dc.UserPhones.Add(new AlraNix.Domain.Models.UserPhone { UserId = uid, Phone = mobile, IsMobile = true });
                dc.SaveChanges();
            }
            var filter = await c.GetStringAsync(Link(await c.GetStringAsync("/user.ivp/list"), "Filter"));
            Func<(string, string)[], Task<string>> list = set => c.GetStringAsync("/user.ivp/list?" + string.Join("&", PageForms.BrowserFields(filter, "user.ivp/list")
                .Where(f => !set.Any(s => s.Item1 == f.Item1)).Concat(set).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            var byMobile = await list(new[] { ("fttMobilePhone", "3"), ("fltMobilePhone", mobile) });
            var notPhone = await list(new[] { ("fttMobilePhone", "3"), ("fltMobilePhone", mobile), ("fttPhone", "4"), ("fltPhone", phone) });
            await c.GetStringAsync(Link(filter, "Reset"));
            Assert.Contains("name=\"id\" value=\"" + uid + "\"", byMobile);
            Assert.DoesNotContain("name=\"id\" value=\"" + uid + "\"", notPhone);
        }

        [Fact]
        public async Task Company_document_rule_list_Columns_Apply_ends_on_the_company_list()
        {
            var (c, id, page) = await CompanyPage();
            var columns = await c.GetStringAsync(Link(await c.GetStringAsync(Link(page, "Document rules")), "Columns"));
            var apply = Regex.Match(columns, "<form method=\"get\" action=\"([^\"]+)\"").Groups[1].Value;
            var list = await c.GetStringAsync("/" + apply + "?" + string.Join("&", PageForms.BrowserFields(columns, apply).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            Assert.Contains("action=\"companydocumentrule.ivp/list/" + id + "\"", list);
        }

        [Fact]
        public async Task Company_document_rule_list_Filter_Apply_and_Excel_keep_the_company()
        {
            var (c, id, page) = await CompanyPage();
            var other = (await CompanyPage()).id;
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                foreach (var co in new[] { id, other })
                    dc.CompanyDocuments.Add(new AlraNix.Domain.Models.CompanyDocument { CompanyId = co, CompanyDocumentTypeId = 2, Name = "c.txt", NameFromUser = "Contract " + co, IsActive = true, CreatorId = 1, EditorId = 1,
                        Created = DateTime.Now, Changed = DateTime.Now, CompanyDocumentFile = new AlraNix.Domain.Models.CompanyDocumentFile { File = new byte[] { 1 } } });
                dc.SaveChanges();
            }
            foreach (var co in new[] { id, other })
                await c.PostAsync("/companydocumentrule.ivp/save", FormOf(await c.GetStringAsync(Link(await c.GetStringAsync(Link(await c.GetStringAsync("/company.ivp/view/" + co), "Document rules")), "Create")), "companydocumentrule.ivp/save"));
            var list = await c.GetStringAsync(Link(page, "Document rules"));
            var filter = await c.GetStringAsync(Link(list, "Filter"));
            var apply = Regex.Match(filter, "<form method=\"get\" action=\"([^\"]+)\"").Groups[1].Value;
            var applied = await c.GetStringAsync("/" + apply + "?" + string.Join("&", PageForms.BrowserFields(filter, apply).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            Assert.Contains(">Contract " + id + "</a>", applied);
            Assert.DoesNotContain(">Contract " + other + "</a>", applied);
            var sheet = new NPOI.HSSF.UserModel.HSSFWorkbook(await c.GetStreamAsync(Link(list, "Excel"))).GetSheetAt(0);
            Assert.Equal(1, sheet.LastRowNum);
            Assert.Contains(">Contract " + id + "</a>", sheet.GetRow(1).GetCell(0).StringCellValue);
        }

        [Fact]
        public async Task User_saved_from_its_page_keeps_its_password_unless_a_new_one_is_typed()
        {
            var c = await web.SignedIn();
            var login = "pw" + U();
            var page = "/user.ivp/view/" + IdFrom(await SaveUser(c, login, 3));
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync("/user.ivp/save", FormOf(await c.GetStringAsync(page), "user.ivp/save", ("Position", "Clerk")))).StatusCode);
            await web.SignedIn(login, "Pw12345678");
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync("/user.ivp/save", FormOf(await c.GetStringAsync(page), "user.ivp/save", ("password", "New12345678")))).StatusCode);
            await web.SignedIn(login, "New12345678");
        }

        [Fact]
        public async Task Executor_who_saved_a_filter_and_was_given_a_folder_permission_is_deleted_from_the_user_list_with_them()
        {
            var c = await web.SignedIn();
            var login = "fd" + U();
            var uid = IdFrom(await SaveUser(c, login, 2));
            var u = await web.SignedIn(login, "Pw12345678");
            await u.PostAsync("/Task/SaveState", FormOf(await u.GetStringAsync("/Task/Index?reset=true"), "/Task/SaveState", ("FilterName", "Mine " + login)));
            await c.PostAsync("/kbfolderpermission.ivp/save", FormOf(await c.GetStringAsync("/kbfolderpermission.ivp/create"), "kbfolderpermission.ivp/save", ("FolderId", "1"), ("PermissionId", "4"), ("UserId", uid.ToString())));
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.True(dc.Filter.Any(f => f.UserId == uid) && dc.KBFolderPermissions.Any(p => p.UserId == uid));
            var list = await (await c.PostAsync("/user.ivp/delete", FormOf(await c.GetStringAsync("/user.ivp/list"), "user.ivp/delete", ("id", uid.ToString())))).Content.ReadAsStringAsync();
            Assert.DoesNotContain("class=\"errors\"", list);
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.False(dc.Users.Any(x => x.Id == uid) || dc.Filter.Any(f => f.UserId == uid) || dc.KBFolderPermissions.Any(p => p.UserId == uid));
        }

        [Fact]
        public async Task Company_given_a_folder_permission_is_deleted_from_the_company_list_with_it()
        {
            var c = await web.SignedIn();
            var id = IdFrom(await Post(c, "/company.ivp/save", ("name", "Kc" + U()), ("phone", "1")));
            await c.PostAsync("/kbfolderpermission.ivp/save", FormOf(await c.GetStringAsync("/kbfolderpermission.ivp/create"), "kbfolderpermission.ivp/save", ("FolderId", "1"), ("PermissionId", "4"), ("CompanyId", id.ToString())));
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.True(dc.KBFolderPermissions.Any(p => p.CompanyId == id));
            var list = await (await c.PostAsync("/company.ivp/delete", FormOf(await c.GetStringAsync("/company.ivp/list"), "company.ivp/delete", ("id", id.ToString())))).Content.ReadAsStringAsync();
            Assert.DoesNotContain("class=\"errors\"", list);
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.False(dc.Companies.Any(x => x.Id == id) || dc.KBFolderPermissions.Any(p => p.CompanyId == id));
        }

        [Fact]
        public async Task User_services_page_names_each_service_and_role_and_its_links_open_them()
        {
            var c = await web.SignedIn();
            var url = Link(await c.GetStringAsync("/user.ivp/view/" + IdFrom(await SaveUser(c, "sv" + U(), 3))), "Services");
            var html = await c.GetStringAsync(url);
            var at = new Uri(new Uri(c.BaseAddress!, url), Regex.Match(html, "<base href=\"([^\"]*)\"").Groups[1].Value);
            var links = Regex.Matches(html, "<a href=\"([^\"]+)\">([^<]+)</a>").Select(m => (new Uri(at, m.Groups[1].Value).PathAndQuery, m.Groups[2].Value)).ToList();
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.Contains(("/service.ivp/view/1", WebUtility.HtmlEncode(dc.Services.Find(1)!.Name)), links);
            Assert.Contains(("/role.ivp/view/3", "Client"), links);
            foreach (var (href, text) in links)
                Assert.Contains(text, await c.GetStringAsync(href));
            Assert.DoesNotContain("view/0\"", html);
        }

        [Fact]
        public async Task User_photo_is_deleted_from_the_user_form()
        {
            var c = await web.SignedIn();
            var uid = IdFrom(await SaveUser(c, "ph" + U(), 3));
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
            {
                // as the Active Directory sync brings it
                dc.Users.Find(uid)!.Photo = new byte[] { 1 };
                dc.SaveChanges();
            }
            var page = await c.GetStringAsync("/user.ivp/view/" + uid);
            var box = Regex.Match(page, "<input[^>]*name=\"delphoto\"[^>]*>").Value;
            await c.PostAsync("/user.ivp/save", FormOf(page, "user.ivp/save", ("delphoto", PageForms.Attr(box, "value"))));
            using (var dc = new AlraNix.Domain.Models.AlraNixDataContext())
                Assert.Null(dc.Users.Find(uid)!.Photo);
        }

        [Fact]
        public async Task Client_saves_its_own_account_from_its_name_in_its_task_list()
        {
            var c = await web.SignedIn();
            var login = "oa" + U();
            var uid = IdFrom(await SaveUser(c, login, 3));
            var other = IdFrom(await SaveUser(c, "ob" + U(), 3));
            var n = "Own" + U();
            var id = Regex.Match((await PageForms.SaveTask(c, 0, new() { ["Name"] = n, ["CreatorId"] = uid.ToString() })).Headers.Location!.ToString(), @"\d+$").Value;
            var u = await web.SignedIn(login, "Pw12345678");
            var row = Regex.Match(await u.GetStringAsync("/Task/List?reset=true"), "value=\"" + id + "\".*?</tr>", RegexOptions.Singleline).Value;
            var page = await u.GetStringAsync("/" + Regex.Match(row, "href=\"(user\\.ivp/viewhash/[^\"]+)\"[^>]*>U " + login + "<").Groups[1].Value);
            var r = await u.PostAsync("/user.ivp/saveownaccount", FormOf(page, "user.ivp/saveownaccount", ("comments", "Note " + n), ("password", "New12345678")));
            Assert.Contains(">Note " + n + "</textarea>", await u.GetStringAsync(r.Headers.Location!.PathAndQuery));
            await web.SignedIn(login, "New12345678");
            Assert.Equal(HttpStatusCode.Forbidden, (await u.GetAsync("/user.ivp/view/" + other)).StatusCode);
        }

        [Fact]
        public async Task User_list_field_gets_its_entries_on_its_page_and_the_user_card_keeps_the_chosen_one()
        {
            var c = await web.SignedIn();
            var n = U();
            var page = await (await c.PostAsync("/userdesignerfield.ivp/save", FormOf(await c.GetStringAsync("/userdesignerfield.ivp/create"), "userdesignerfield.ivp/save", ("FieldTypeId", "5"), ("Name", "Shift" + n)))).Content.ReadAsStringAsync();
            var field = PageForms.Val(page, "id");
            try
            {
                // The field's page: its last form adds an entry.
                foreach (var entry in new[] { "Day" + n, "Night" + n })
                {
                    var view = await c.GetStringAsync("/userdesignerfield.ivp/view/" + field);
                    var add = view.Substring(view.LastIndexOf("<form class=\"combobox\""));
                    await c.PostAsync("/" + PageForms.Attr(add, "action"), FormOf(add, null, ("name", entry)));
                }
                var uid = IdFrom(await SaveUser(c, "sh" + n, 3));
                var card = await c.GetStringAsync("/user.ivp/view/" + uid);
                var night = Regex.Match(card, "<option value=\"(\\d+)\">Night" + n + "<").Groups[1].Value;
                await c.PostAsync("/user.ivp/save", FormOf(card, "user.ivp/save", ("field" + field, night)));
                for (var i = 0; i < 2; i++)
                {
                    card = await c.GetStringAsync("/user.ivp/view/" + uid);
                    Assert.Contains("<option value=\"" + night + "\" selected=\"selected\">Night" + n + "<", card);
                    await c.PostAsync("/user.ivp/save", FormOf(card, "user.ivp/save"));
                }
            }
            finally
            {
                await c.PostAsync("/userdesignerfield.ivp/delete", FormOf(page, "userdesignerfield.ivp/delete"));
            }
        }
    }
}
