using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Domain.Models;
using OfficeOpenXml;

namespace AlraNix.Tests
{
    /// <summary>What the screen tests share: a page's form as it is posted, the task card's save, and the custom task types.</summary>
    internal static class PageForms
    {
        /// <summary>Follows the menu's language link, as a browser does from the reports page.</summary>
        public static async System.Threading.Tasks.Task Language(HttpClient c, string lang)
        {
            var menu = await c.GetStringAsync("/choosereport.ivp/list");
            var r = new HttpRequestMessage(HttpMethod.Get, "/" + Regex.Match(menu, $"href=\"(language.ivp/change/{lang})\"").Groups[1].Value);
            r.Headers.Referrer = new System.Uri(c.BaseAddress!, "/choosereport.ivp/list");
            Xunit.Assert.Equal(HttpStatusCode.Redirect, (await c.SendAsync(r)).StatusCode);
        }

        /// <summary>A posted form of the given name/value pairs.</summary>
        public static FormUrlEncodedContent Form(params string[] kv) =>
            new(Enumerable.Range(0, kv.Length / 2).Select(i => new KeyValuePair<string, string>(kv[2 * i], kv[2 * i + 1])));

        /// <summary>A posted form of the given fields (a name given twice posts both).</summary>
        public static FormUrlEncodedContent Form(params (string, string)[] f) => new(f.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));

        /// <summary>The fields of the page's first form (inputs with a value, checked boxes, selected options), with the
        /// given name/value pairs over them.</summary>
        public static List<KeyValuePair<string, string>> FieldsOf(string html, params string[] kv)
        {
            var form = html.Substring(html.IndexOf("<form"), html.IndexOf("</form>") - html.IndexOf("<form"));
            var over = Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]);
            return Regex.Matches(form, "<input[^>]*name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"[^>]*>").Where(m => !m.Value.Contains("checkbox") || m.Value.Contains("checked")).Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)))
                .Concat(Regex.Matches(form, "<select name=\"([^\"]+)\"[^>]*>.*?(?:<option value=\"([^\"]*)\" selected|</select>)", RegexOptions.Singleline).Select(m => (m.Groups[1].Value, m.Groups[2].Value)))
                .Where(f => !over.ContainsKey(f.Item1)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)).Concat(over).ToList();
        }

        /// <summary>The fields of the page's form with the given action (else its first form) as a browser posts them: named
        /// inputs with their values (checkboxes and radios when checked, no files), each select's selected options (else
        /// its first option, but for a multiple or an empty select) and the text areas.</summary>
        public static List<(string, string)> BrowserFields(string html, string action = null)
        {
            var start = action == null ? html.IndexOf("<form") : html.IndexOf("action=\"" + action + "\"");
            var form = html.Substring(start, html.IndexOf("</form>", start) - start);
            return Regex.Matches(form, "<input[^>]*>").Select(m => m.Value).Where(i => !i.Contains("type=\"file\"") && (!Regex.IsMatch(i, "type=\"(radio|checkbox)\"") || i.Contains("checked")))
                .Select(i => (Attr(i, "name"), WebUtility.HtmlDecode(Attr(i, "value"))))
                .Concat(Regex.Matches(form, "<select[^>]*\\bname=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline)
                    .SelectMany(m => Regex.Matches(m.Groups[2].Value, "<option value=\"([^\"]*)\"\\s+selected").Select(o => o.Groups[1].Value)
                        .DefaultIfEmpty(m.Value.Contains("multiple") || !m.Groups[2].Value.Contains("<option") ? null : Regex.Match(m.Groups[2].Value, "<option value=\"([^\"]*)\"").Groups[1].Value).Where(v => v != null).Select(v => (m.Groups[1].Value, WebUtility.HtmlDecode(v)))))
                .Concat(Regex.Matches(form, "<textarea[^>]*\\bname=\"([^\"]+)\"[^>]*>([^<]*)</textarea>").Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))))
                .Where(f => f.Item1 != "").ToList();
        }

        /// <summary>Posts the page's form with the given action as a browser does, with the given fields filled in.</summary>
        public static Task<HttpResponseMessage> PostForm(HttpClient c, string html, string action, params (string, string)[] filled) =>
            c.PostAsync("/" + action, Form(BrowserFields(html, action).Where(f => filled.All(x => x.Item1 != f.Item1)).Concat(filled).ToArray()));

        /// <summary>The cell texts of an Excel file's first sheet, row by row (the first row: the headers).</summary>
        public static List<string[]> Sheet(byte[] xlsx)
        {
            using var xls = new ExcelPackage(new MemoryStream(xlsx));
            var ws = xls.Workbook.Worksheets.First();
            return Enumerable.Range(1, ws.Dimension.End.Row).Select(r => Enumerable.Range(1, ws.Dimension.End.Column).Select(col => ws.Cells[r, col].Text).ToArray()).ToList();
        }

        /// <summary>The rows of cells of the first sheet of the .ivp Excel file (xls) that the link answers.</summary>
        public static async Task<List<List<NPOI.SS.UserModel.ICell>>> IvpSheet(HttpClient c, string link)
        {
            var sheet = new NPOI.HSSF.UserModel.HSSFWorkbook(await c.GetStreamAsync(link)).GetSheetAt(0);
            return Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(r => r != null).Select(r => r.Cells).ToList();
        }

        /// <summary>The value of a tag's attribute, empty when it has none.</summary>
        public static string Attr(string tag, string name) => Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>The value of the page's input with the given name.</summary>
        public static string Val(string html, string name) =>
            WebUtility.HtmlDecode(Regex.Match(html, "name=\"" + Regex.Escape(name) + "\"[^>]*?value=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>Posts the card's form of task id (0: a new one, of service 1 unless a page or ServiceId is given) with the
        /// given fields over its current values.</summary>
        public static async Task<HttpResponseMessage> SaveTask(HttpClient c, int id, Dictionary<string, string> fields, string file = null, string page = null)
        {
            var html = await c.GetStringAsync(page ?? (id == 0 ? "/Task/Create?serviceId=1&typeId=1" : $"/Task/View/{id}"));
            var status = Regex.Match(html, "<option value=\"(\\d+)\" selected=\"selected\">").Groups[1].Value;
            var d = new Dictionary<string, string>
            {
                ["__RequestVerificationToken"] = Val(html, "__RequestVerificationToken"), ["Id"] = id.ToString(), ["ServiceId"] = "1", ["TypeId"] = "1",
                ["CreatorId"] = "1", ["FileTokens"] = "0", ["Changed"] = Val(html, "Changed"), ["Name"] = Val(html, "Name"), ["Description"] = "text",
                ["StatusId"] = status, ["PriorityId"] = "2", ["Deadline"] = Val(html, "Deadline"), ["deadlinesystem"] = Val(html, "Deadline"),
                ["ExecutorIds"] = "1", ["ParticipantIds"] = "1"
            };
            foreach (var f in fields) d[f.Key] = f.Value;
            var content = new MultipartFormDataContent();
            foreach (var f in d) content.Add(new StringContent(f.Value ?? ""), f.Key);
            if (file != null) content.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(file)), "file", "note.txt");
            return await c.PostAsync($"/Task/Save/{id}", content);
        }

        /// <summary>The custom task type served by <paramref name="controller"/>: a copy of the standard type through the
        /// task type screen, with the custom fields (id, field type) its controller expects and the given combobox options
        /// (those it lacks are added to a type made before).</summary>
        public static async Task<int> CustomType(HttpClient c, string controller, (int cf, int type)[] fields, params (int cf, string name)[] options)
        {
            int id;
            using (var dc = new AlraNixDataContext())
                id = dc.TaskTypes.Where(t => t.ControllerName == controller).Select(t => t.Id).FirstOrDefault();
            if (id == 0)
            {
                var copy = new FormUrlEncodedContent(new Dictionary<string, string> { ["TypeId"] = "1", ["Name"] = controller, ["IsCopyTypeMainFieldPermissions"] = "true", ["IsBindToTypeServices"] = "true" });
                id = int.Parse((await c.PostAsync("/TaskType/Copy", copy)).Headers.Location!.ToString().Split('/', '?')[^1]);
            }
            using (var dc = new AlraNixDataContext())
            {
                dc.TaskTypes.Find(id)!.ControllerName = controller;
                foreach (var f in fields.Where(f => !dc.TaskTypeFields.Any(x => x.TypeId == id && x.CustomFieldId == f.cf)))
                    dc.TaskTypeFields.Add(new TaskTypeField { TypeId = id, CustomFieldId = f.cf, FieldTypeId = f.type, NameXml = new XElement("Language", new XElement("En", "F" + f.cf)) });
                dc.SaveChanges();
                foreach (var o in options.Where(o => !dc.TaskTypeComboBoxes.Any(x => x.TaskTypeField.TypeId == id && x.TaskTypeField.CustomFieldId == o.cf)))
                    dc.TaskTypeComboBoxes.Add(new TaskTypeComboBox { TaskTypeFieldId = dc.TaskTypeFields.First(f => f.TypeId == id && f.CustomFieldId == o.cf).Id, SortOrder = 1, NameXml = new XElement("Language", new XElement("En", o.name)) });
                dc.SaveChanges();
            }
            return id;
        }
    }
}
