using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Domain.Models;

namespace AlraNix.Tests
{
    /// <summary>What the MVC screen tests share: a page's form as it is posted, and the custom task types.</summary>
    internal static class PageForms
    {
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
