/*
 * Edits the per-language text of one field on any table, where the field holds an XElement with
 * one child per LanguageEnum name. Load finds the row with a dynamic LINQ filter, fills a
 * dictionary of every language, lets posted "lang_*" values override the stored ones and renders
 * the popup form. Save builds a new "Language" element from the posted values, sanitizes HTML and
 * applies the table-specific duplicate-name checks and the flag-driven checks, then assigns the
 * element and submits. Save always ends by calling Load, so the form is shown again with the
 * submitted text and any errors collected in ViewData.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Ganss.Xss;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using StringValues = Microsoft.Extensions.Primitives.StringValues;
using HtmlSanitizer = Ganss.Xss.HtmlSanitizer;

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class FieldLanguageController : ControllerBase
    {
        public void Load()
        {

            using (var dc = new AlraNixDataContext())
            {
                var tableName = RequestHelper.QueryForm(Request, "table");
                var fieldName = RequestHelper.QueryForm(Request, "field");
                int id;
                int.TryParse(RequestHelper.QueryForm(Request, "id"), out id);
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/fieldlanguage/form.haml";
                // Starts the filter from the numeric id. Parsing fails to 0 for a missing value,
                // so the id is always an integer literal.
                var filter = $"it.Id={id}";
                var filterArgs = new List<object>();
                // Every other request key containing "id" adds a parameterized condition on the
                // lowercased key name, provided the key is only word characters. For example, id=5
                // and categoryId=3 give "it.Id=5 && it.categoryid=@0" with arguments [3].
                filter = RequestHelper.AllKeys(Request).Select(x => x.ToLower()).Where(
                    x => x.Contains("id") && x != "id" && Regex.IsMatch(x, @"^\w+$")).Aggregate(filter,
                    (current, qname) =>
                    {
                        var value = RequestHelper.QueryForm(Request, qname);
                        // Numeric values are passed as int and everything else as a string, so the
                        // parameter type fits an integer column.
                        filterArgs.Add(int.TryParse(value, out var number) ? (object)number : value);
                        return current + $" && it.{qname}=@{filterArgs.Count - 1}";
                    });
                XElement val = null;
                var item = dc.GetTableByName(tableName).Where(filter, filterArgs.ToArray()).Cast<dynamic>().FirstOrDefault();
                if (item != null)
                {
                    // The field is read by reflection. If the property holds something other than
                    // an XElement, val stays null and every language stays empty.
                    val = item.GetType().GetProperty(fieldName).GetValue(item, null) as XElement;
                }
                // Every language starts with an empty string, so the form always shows all
                // languages even when the stored XML lacks some.
                var dict = Enum.GetValues(typeof(LanguageEnum)).Cast<LanguageEnum>().ToDictionary(lg => lg.ToString(), lg => "");
                if (val != null)
                {
                    foreach (var languageEnum in Enum.GetValues(typeof(LanguageEnum)).Cast<LanguageEnum>())
                    {
                        var subelement = val.Element(languageEnum.ToString());
                        if (subelement != null)
                        {
                            dict[languageEnum.ToString()] = subelement.Value;
                        }
                    }
                }
                var requestKeys = RequestHelper.AllKeys(Request).Where(x => x.StartsWith("lang_"));
                foreach (var requestKey in requestKeys)
                {
                    // Keeps only the second segment: "lang_Ru" gives "Ru", and "lang_a_b" gives
                    // "a". Keys that name no known language are ignored.
                    var langStr = requestKey.Split('_')[1];
                    if (dict.ContainsKey(langStr))
                    {
                        dict[langStr] = RequestHelper.QueryForm(Request, requestKey);
                    }
                }
                ViewData["entity"] = dict;
                ViewData["table"] = tableName;
                ViewData["id"] = id;
                ViewData["field"] = fieldName;

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "textarea")))
                    ViewData["textarea"] = true;

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "required")))
                    ViewData["required"] = true;

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "checkarray")))
                    ViewData["checkarray"] = true;

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "needJsonReply")))
                    ViewData["needJsonReply"] = true;
                
                var curLang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                // Capitalizes the first letter of the culture's two-letter code, so "en" becomes
                // "En".
                curLang = curLang[0].ToString().ToUpper() + curLang.Substring(1);
                ViewData["currentLanguage"] = curLang;
                
                RegisterScript(new[] { "fieldlanguage/form.js", "jquery.elastic.js", "jquery.validate.pack.js" });
                RenderView();
            }
        }
        
        public void Save()
        {
            using (var dc = new AlraNixDataContext())
            {
                

                try
                {
                    var tableName = RequestHelper.QueryForm(Request, "table");
                    var fieldName = RequestHelper.QueryForm(Request, "field");
                    var allowEmpty = false;
                    var arrayUniq = false;
                    // The "required" flag goes into allowEmpty. When it parses to true, the
                    // all-empty check further down rejects the save.
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "required")))
                        bool.TryParse(RequestHelper.QueryForm(Request, "required"), out allowEmpty);
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "checkarray")))
                        bool.TryParse(RequestHelper.QueryForm(Request, "checkarray"), out arrayUniq);
                    int id;
                    int.TryParse(RequestHelper.QueryForm(Request, "id"), out id);
                    var filter = $"it.Id={id}";

                    // Only the numeric id is used here, without the extra id keys that Load adds.
                    var item = dc.GetTableByName(tableName).Where(filter).Cast<dynamic>().FirstOrDefault();
                    
                    if (item == null)
                        throw new ArgumentException("Entity not found");
                    
                    var el = new XElement("Language");
                    var sanitizer = new HtmlSanitizer();
                    sanitizer.AllowedTags.Add("style");
                    var isCategoryTable = tableName.ToLower() == "categories";
                    var linkDecoder = new MatchEvaluator(HrefDecoder);

                    foreach (var requestKey in Request.Form.Keys.Where(x => x.StartsWith("lang_")))
                    {
                        var langStr = requestKey.Split('_')[1];
                        var val = "";
                        if (RequestHelper.QueryForm(Request, requestKey) != null )
                        {
                            
                            // Tabs and line breaks become character references before sanitizing,
                            // so they survive as literal characters in the stored XML.
                            var text = RequestHelper.QueryForm(Request, requestKey).Trim().Replace("\t", "&#09;").Replace("\r", "&#13;").Replace("\n", "&#10;");
                            
                          
                            // This one table and field combination is stored exactly as posted,
                            // without sanitizing.
                            if (tableName == "NotificationTemplates" && fieldName == "MessageXml")
                            {
                                val = text;
                            }
                            else
                            {
                                // Sanitizes, HTML-decodes, URL-decodes the href part of every
                                // anchor through HrefDecoder, and sanitizes again, so the decoded
                                // links also pass through the sanitizer. Each pass removes any "{
                                // }" left behind.
                                var sanitized = sanitizer.Sanitize(text).Replace("{ }", "");
                                string pattern = @"<a (href=.?""[^>]*?.?"")>";
                                string res = Regex.Replace(WebUtility.HtmlDecode(sanitized), pattern, linkDecoder, RegexOptions.IgnoreCase);
                                val = sanitizer.Sanitize(res).Replace("{ }", "");
                            }
                            
                        }

                        // Category and role names are stored without tags, and a name that is
                        // already in use for the same language throws, which stops the save.
                        if (isCategoryTable && !string.IsNullOrEmpty(val))
                        {
                            val = FormatHelper.RemoveTags(val);
                            if (!string.IsNullOrEmpty(val) && dc.uf_IsCategoryNameExist(val, id, langStr))
                                throw new Exception(ResourceHelper.GeneralResource("Category.CategorySameName"));
                        }
                        if (tableName.ToLower() == "roles" && !string.IsNullOrEmpty(val))
                        {
                            val = FormatHelper.RemoveTags(val);
                            // The role check compares the name case-insensitively against every
                            // other role, no matter which language is posted.
                            if (dc.Roles.ToList().Any(s=>s.Id!=id && s.Name.ToLower()==val.ToLower()))
                                throw new Exception(ResourceHelper.GeneralResource("Role.DoubleNameException"));
                        }
                        el.Add(new XElement(langStr, val));
                    }

                    if (allowEmpty)
                    {
                        // With the flag set, at least one language must be non-empty, or the save
                        // throws.
                        if (el.DescendantNodes().Where(x => x.NodeType == XmlNodeType.Element).All(
                            x => string.IsNullOrEmpty(((XElement)x).Value)))
                            throw new ArgumentException(ResourceHelper.GeneralResource("Common.Required"));
                    }

                    if (arrayUniq)
                    {
                        // Counts the distinct non-zero comma counts across languages. "a,b" and
                        // "x,y,z" give counts 1 and 2, so 2 distinct counts throw. Values without
                        // commas are ignored.
                        var commaCounts = (el.DescendantNodes().Where(x => x.NodeType == XmlNodeType.Element)
                            .Select(x => ((XElement)x).Value.Count(s => s == ',')).Where(x => x != 0).Distinct().Count());
                        if (commaCounts > 1)
                            throw new ArgumentException(ResourceHelper.GeneralResource("Common.LanguageItemsCount"));
                    }

                    // The new element replaces the whole field, so languages not posted in this
                    // request are dropped.
                    item.GetType().GetProperty(fieldName).SetValue(item, el, null);

                    dc.SubmitChanges();

                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")))
                    {
                        ViewData["closeaftersave"] = true;
                    }
                    
                }
                catch (Exception ex)
                {
                    // Errors are collected instead of rethrown, so the reload below shows them
                    // with the submitted text.
                    ViewData.Exceptions.Add(ex);
                }

                Load();
            }
        }


        /// <summary>
        /// Rebuilds the anchor's opening tag with group 1, the href attribute text, URL-decoded.
        /// </summary>
        private static string HrefDecoder(Match match)
        {
            return "<a " + HttpUtility.UrlDecode(match.Groups[1].Value) + ">";
        }
    }

}
