/*
 * Manages knowledge-base tags in a table view, with hooks for loading, saving, ordering, searching
 * and shaping list rows, plus three actions for tag synonyms. Ordering by Value loads the tags and
 * the rows of a per-language database function into memory and joins them on tag id. Other columns
 * are sorted through a dynamic helper. Search passes a dynamic LINQ string with the search text
 * bound as a parameter. Each synonym action opens its own data context and answers with JSON or a
 * rendered partial view.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.Controllers
{
	[Security]
	[AllowedTariff("SaaS", "SaaSPlus", "Professional")]
	public class KBTagController : TableController<AlraNixDataContext, KBTag>
    {
        /// <summary>
        /// Метод вызывается после загрузки тега.
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="entity">Тег базы знаний.</param>
        protected override void EntityLoaded(AlraNixDataContext dc, KBTag entity)
        {
            // A tag not yet saved (Id 0 or less) has no synonyms, so the synonym list goes into
            // the view only for existing tags.
            if (entity.Id > 0)
                this.ViewData["synonyms"] = entity.KBTagSynonyms.OrderBy(s => s.Value).ToList();

            this.RegisterScript("kbtag/kbtag.js");
        }

        /// <summary>
        /// Метод вызывается перед сохранением тег.
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="entity">Тег базы знаний.</param>
        protected override void BeforeSubmit(AlraNixDataContext dc, KBTag entity)
        {
            // The value is sanitized before ValueXml is built from it, so the XML holds the
            // cleaned text.
            entity.Value = XSSHelper.ClearXXS(entity.Value);
            entity.ValueXml = LINQHelper.SetCurrentLanguageText(entity.Value, entity.ValueXml);

            // The context is saved here only when the change set holds at least one insert, update
            // or delete.
            var changeSet = dc.GetChangeSet();
            if (changeSet.Updates.Count > 0 || changeSet.Inserts.Count > 0 || changeSet.Deletes.Count > 0)
            {
                dc.SubmitChanges();
            }
        }

        /// <summary>
        /// Переопределяем кастомную сортировку по значению тега.
        /// Нет возможности переопределить Select, что бы получать и XML, и Schema. Используем join.
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="query">Запрос.</param>
        /// <returns>Отсортированные теги.</returns>
        protected override IQueryable<KBTag> Order(AlraNixDataContext dc, IQueryable<KBTag> query)
        {
            // tb_orderby is a sort clause kept in the table state, such as "Value desc, Id".
            var order = this.State["tb_orderby"] ?? String.Empty;

            // получаем текущий язык
            var lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            // The language code's first letter is capitalized, so "en" becomes "En", and that form
            // is passed to uf_KBTagValueOrder.
            lang = char.ToUpper(lang[0]) + lang.Substring(1);

            // With no sort clause, the query is returned in its original order.
            if (String.IsNullOrEmpty(this.State["tb_orderby"]))
                return query;

            // Обрезаем строку запроса: пробелы, направление выполнения и лишние запросы
            var splited = order.Split(',')[0].Trim().Split(' ');

            // Only the first comma-separated clause is used, so "Value desc, Id" gives the column
            // "Value" and the direction "desc".
            var column = splited[0] ?? string.Empty;
            // The direction is ascending when only a column is given or the second word is exactly
            // lowercase "asc"; any other second word, including "ASC", sorts descending.
            var way = (splited.Length == 2 ? splited[1] ?? "asc" : "asc") == "asc";

            switch (column)
            {
                // Сложная сортировка по значению тега
                case "Value":

                    // Both sides are loaded into memory before the join. Because this is an inner
                    // join, tags with no row from the function drop out of the result.
                    var result = query.ToList().Join(
                        dc.uf_KBTagValueOrder(lang).ToList(),
                        tag => tag.Id,
                        r => r.TagId,
                        (tag, r) => new { tag, r }).AsQueryable();

                     // Sorting uses the function's CurrentName for the current language, and the
                     // projection then keeps only the tag.
                     result = way ? result.OrderBy(x => x.r.CurrentName) : result.OrderByDescending(x => x.r.CurrentName);

                     return result.Select(x => x.tag);

                // Сортировка по другим полям
                default:

                    // Other columns are sorted by name through the dynamic OrderBy_ helpers.
                    query = way ? query.OrderBy_(column) : query.OrderByDescending_(column);
                    break;
            }
            return query;
        }
        /// <summary>
        /// Переопределяем кастомный поиск по значению тега.
        /// </summary>
        /// <param name="query">Запрос.</param>
        /// <param name="dc">Контекст базы данных.</param>
        /// <returns>Отфильтрованные значения.</returns>
        protected override IQueryable<KBTag> Search(IQueryable<KBTag> query, DbContext dc)
        {
            if (!string.IsNullOrEmpty(this.State["tb_search"]))
            {
                // @0 is bound to the search text, so rows match when the string form of
                // ValueXmlMapped contains it as a substring.
                var searchExpression = "Convert.ToString(ValueXmlMapped).Contains(@0)";
                query = query.Where(searchExpression, this.State["tb_search"]);
            }

            return query;
        }
        /// <summary>
        /// Переопределяем кастомный мапинг на модели представления.
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="query">Запрос.</param>
        /// <returns>Вернуть список отображения.</returns>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<KBTag> query)
        {
            // DocumentCount is the number of linked documents, and Synonyms joins synonym values
            // with ", ", for example "car, auto".
            return query.Select(t => new KBTagDetails
            {
                Id = t.Id,
                Value = t.Value,
                DocumentCount = t.KBDocumentTags.Count,
                Synonyms = string.Join(", ", t.KBTagSynonyms.Select(s => s.Value).ToArray())
            });
        }

        /// <summary>
        /// Добавить синоним.
        /// </summary>
        public void AddSynonym()
        {
            int tagId;

            // A JSON reply is sent only when the synonym text is non-empty and tagid parses to a
            // positive integer; otherwise the action renders nothing.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "synonym")))
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tagid")))
                    if (int.TryParse(RequestHelper.QueryForm(Request, "tagid"), out tagId) && tagId > 0)
                    {
                        AJAXResult result = new AJAXResult();

                        try
                        {
                            using (var dc = new AlraNixDataContext())
                            {
                                // The synonym text is sanitized before it is stored under the
                                // given tag.
                                dc.KBTagSynonyms.Add(new KBTagSynonym { ParentId = tagId, Value = XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "synonym")) });
                                dc.SubmitChanges();
                                result.IsOK = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            // A failure is reported through the JSON result, with the exception
                            // message and IsOK set to false.
                            result.Description = exc.Message;
                            result.IsOK = false;
                        }

                        this.RenderJson(result);
                    }
        }

        /// <summary>
        /// Удалить синоним.
        /// </summary>
        public void DeleteSynonym()
        {
            int synonymId;

            // A non-numeric id skips the deletion, and an unknown id finds no synonym; in both
            // cases the reply below still reports success.
            if (int.TryParse(RequestHelper.QueryForm(Request, "synonymid"), out synonymId))
            {
                using (var dc = new AlraNixDataContext())
                {
                    var synonym = dc.KBTagSynonyms.SingleOrDefault(ts => ts.Id == synonymId);

                    if (synonym != null)
                    {
                        dc.KBTagSynonyms.Remove(synonym);
                        dc.SubmitChanges();
                    }
                }
            }

            this.RenderJson(new AJAXResult(true));
        }

        /// <summary>
        /// Получает список синонимов тега.
        /// </summary>
        /// <param name="entityid">Идентификатор тега.</param>
        public void GetSynonymList(string entityid)
        {
            int entityId;

            // The partial is rendered only for a positive id that matches an existing tag;
            // otherwise the action produces no output.
            if (!string.IsNullOrEmpty(entityid) && int.TryParse(entityid, out entityId) && entityId > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    var entity = dc.KBTags.SingleOrDefault(ts => ts.Id == entityId);

                    if (entity != null)
                    {
                        // Synonyms are listed alphabetically by value, the same order EntityLoaded
                        // uses.
                        this.ViewData["synonyms"] = entity.KBTagSynonyms.OrderBy(s => s.Value).ToList();

                        TemplatePath = "~/views/kbtag/_synonymlist.haml";
                        this.RenderView();
                    }
                }
            }
        }
    }
}
