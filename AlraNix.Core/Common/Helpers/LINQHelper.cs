/*
 * Extension and static helpers for an EF Core and Npgsql application, grouped in one static class.
 * The main areas are reflective property copying, chunked "value in list" filtering, building
 * Dynamic LINQ search expressions, expanding {@Property|option} placeholders in text templates,
 * syncing a child collection with an id array, and ordering by property-path strings. The class
 * also holds tree flattening, file-extension checks, and reading or writing multilingual XML whose
 * child elements are named by capitalized two-letter language codes. Those language helpers take
 * the element name from the current thread's culture. The other helpers keep no state between
 * calls.
 */
namespace AlraNix.Common.Helpers
{
    using AngleSharp;
    using Castle.DynamicProxy;
    using Ganss.Xss;
    using AlraNix.Helpers;
    using Microsoft.EntityFrameworkCore;
    using Npgsql;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Common;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using Web.Toolkit;
    using System.Web;

    /// <summary>
    /// LINQ Helper
    /// </summary>
    public static class LINQHelper
    {
        /// <summary>
        /// Добавить параметр
        /// </summary>
        /// <param name="collection">Коллекция</param>
        /// <param name="paramName">Название параметра</param>
        /// <param name="paramValue">Значение</param>
        public static void AddWithValue(this DbParameterCollection collection, string paramName, object paramValue) => collection.Add(new NpgsqlParameter(paramName, paramValue ?? DBNull.Value));

        /// <summary>
        /// Проверить входит ли код в массив кодов
        /// </summary>
        /// <param name="i">код</param>
        /// <param name="ids">массив кодов</param>
        /// <returns>результат проверки</returns>
        public static bool IsIn(this int i, int[] ids) => ids.Contains(i);

        /// <summary>
        /// Проверить входит ли код в массив кодов
        /// </summary>
        /// <param name="i">код</param>
        /// <param name="str">строка кодов</param>
        /// <returns>результат проверки</returns>
        public static bool IsIn(this int i, string str)
        {
            // RequestHelper turns the code string into an int array. A null or empty result means
            // "not in the list" and returns false rather than throwing.
            var arr = RequestHelper.GetIdsFromString(str);
            if (arr == null || arr.Length == 0)
            {
                return false;
            }

            return arr.Contains(i);
        }

        /// <summary>
        /// Copies all public, instance, readable and writable properties from the
        /// original object to a new object that it returns.
        /// Note: doesn't work with collections
        /// </summary>
        /// <param name="original">Source of properties</param>
        /// <returns>New object of type T</returns>
        public static T CopyObject<T>(this T original)
            where T : class, new()
        {
            // The new() constraint provides the empty target. Only the properties chosen below are
            // filled, and every other property keeps its default.
            var @object = new T();
            // Takes properties that can be both read and written. Virtual properties are skipped
            // unless their type is DateTime or DateTime?. Any property marked InverseProperty is
            // also left out.
            foreach (PropertyInfo property in typeof(T).GetProperties()
                .Where(prop => prop.CanRead && prop.CanWrite &&
                               (!prop.GetMethod.IsVirtual || prop.PropertyType == typeof(DateTime) ||
                                prop.PropertyType == typeof(DateTime?))
                               && prop.GetCustomAttributes(typeof(InversePropertyAttribute), true).Length == 0))
            {
                // Key properties are not copied, so the copy keeps the key type's default value,
                // for example 0 for an int id.
                if (property.GetCustomAttributes(typeof(KeyAttribute), true).Length == 0)
                {
                    // A failing getter or setter is ignored, and that one property stays at its
                    // default while the rest are still copied.
                    try
                    {
                        // Values are assigned as they are, so a reference-typed property in the
                        // copy points to the same object as in the original.
                        property.SetValue(@object, property.GetValue(original, null), null);
                    }
                    catch
                    {
                    }
                }
            }
            // No collection or nested object is cloned; only the top-level property values of T
            // are transferred.
            return @object;
        }

        /// <summary>
        /// Filters the source by the matching values, split into blocks.
        /// </summary>
        /// <typeparam name="T">Source of objects</typeparam>
        /// <typeparam name="TValue">Source of objects</typeparam>
        /// <param name="source">Source enumerable</param>
        /// <param name="selector">Property descriptor</param>
        /// <param name="blockSize">Number of items per range</param>
        /// <param name="values">Matching values</param>
        /// <returns>Results</returns>
        public static IEnumerable<T> InRange<T, TValue>(this IQueryable<T> source, Expression<Func<T, TValue>> selector, int blockSize, IEnumerable<TValue> values)
        {
            // Looks for the two-parameter generic Enumerable.Contains(source, value). The overload
            // that also takes a comparer has three parameters, so it is excluded. The method is
            // then closed over TValue.
            MethodInfo method = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(m => m.Name == "Contains" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                .Select(m => m.MakeGenericMethod(typeof(TValue))).FirstOrDefault();

            // Without this method no predicate can be built, so the call fails at once instead of
            // at enumeration.
            if (method == null)
            {
                throw new InvalidOperationException("Unable to locate Contains");
            }
            // For each block of at most blockSize values, builds row => Contains(block,
            // selector(row)) and runs a separate Where on the queryable. The results are
            // concatenated lazily, and each block's query runs only when enumeration reaches it.
            // Example: 2500 values with blockSize 1000 give three queries with 1000, 1000 and 500
            // keys. A value repeated in two different blocks returns its records once per block.
            return from block in values.GetBlocks<TValue>(blockSize)
                   let row = Expression.Parameter(typeof(T), "row")
                   let member = Expression.Invoke(selector, row)
                   let keys = Expression.Constant(block, typeof(TValue[]))
                   let predicate = Expression.Call(method, keys, member)
                   let lambda = Expression.Lambda<Func<T, bool>>(predicate, row)
                   from @record in source.Where(lambda)
                   select @record;
        }

        /// <summary>
        /// Filters the source by the matching values, split into blocks.
        /// </summary>
        /// <typeparam name="T">Source of objects</typeparam>
        /// <typeparam name="TValue">Source of objects</typeparam>
        /// <param name="source">Source enumerable</param>
        /// <param name="selector">Property descriptor</param>
        /// <param name="blockSize">Number of items per range</param>
        /// <param name="values">Matching values</param>
        /// <returns>Results</returns>
        public static IEnumerable<T> InRange<T, TValue>(this IEnumerable<T> source, Expression<Func<T, TValue>> selector, int blockSize, IEnumerable<TValue> values)
        {
            // Same lookup of the two-parameter Enumerable.Contains as the queryable overload.
            MethodInfo method = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(m => m.Name == "Contains" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                .Select(m => m.MakeGenericMethod(typeof(TValue))).FirstOrDefault();

            // Fails early if the Contains method cannot be found.
            if (method == null)
            {
                throw new InvalidOperationException("Unable to locate Contains");
            }

            // Same block-by-block filter as the queryable overload, but each predicate is compiled
            // to a delegate and applied in memory. The source is therefore enumerated once for
            // every block of values.
            return from block in values.GetBlocks<TValue>(blockSize)
                   let row = Expression.Parameter(typeof(T), "row")
                   let member = Expression.Invoke(selector, row)
                   let keys = Expression.Constant(block, typeof(TValue[]))
                   let predicate = Expression.Call(method, keys, member)
                   let lambda = Expression.Lambda<Func<T, bool>>(predicate, row).Compile()
                   from @record in source.Where(lambda)
                   select @record;
        }

        /// <summary>
        /// Get Blocks
        /// </summary>
        /// <typeparam name="T">Отображение</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="blockSize">Размер</param>
        /// <returns>Результат</returns>
        public static IEnumerable<T[]> GetBlocks<T>(this IEnumerable<T> source, int blockSize)
        {
            // One buffer is reused for every block. ToArray gives each yielded block its own
            // array, so the Clear that follows does not change blocks already handed out.
            List<T> list = new List<T>(blockSize);
            // Lazy: nothing is read from the source until the first block is requested. An invalid
            // capacity, such as a negative blockSize, throws only at that point.
            foreach (T t in source)
            {
                list.Add(t);
                // A block is emitted as soon as it reaches blockSize items. With blockSize 0 this
                // test never succeeds, so every item ends up in the single final block.
                if (list.Count == blockSize)
                {
                    yield return list.ToArray();
                    list.Clear();
                }
            }
            // Emits the trailing partial block. Example: 7 items with blockSize 3 give blocks of
            // 3, 3 and 1. An empty source yields no blocks at all.
            if (list.Count > 0)
            {
                yield return list.ToArray();
            }
            yield break;
        }

        /// <summary>
        /// Generate Search String
        /// </summary>
        /// <param name="t">Тип</param>
        /// <param name="relatedObject">Объект</param>
        /// <returns>Результат</returns>
        public static string GenerateSearchString(Type t, string relatedObject = null)
        {
            // No extra include paths; only the string properties of the type are used.
            return GenerateSearchString(t, null, relatedObject);
        }

        /// <summary>
        /// Generate Search String
        /// </summary>
        /// <param name="t">Тип</param>
        /// <param name="include">Включение</param>
        /// <param name="relatedObject">Объект</param>
        /// <returns>Результат</returns>
        public static string GenerateSearchString(Type t, string[] include, string relatedObject = null)
        {
            // Candidate fields are the string properties that can be read and written and are not
            // marked NotMapped, meaning they are columns that can be queried.
            var stringProperties = t.GetProperties()
                .Where(prop => prop.CanRead && prop.CanWrite && (prop.PropertyType == typeof(string) &&
                                                                 prop.GetCustomAttributes(typeof(NotMappedAttribute), true).Length == 0));
            var searchString = new StringBuilder();
            foreach (var prop in stringProperties)
            {
                // Skips string properties mapped to an xml column type, compared
                // case-insensitively, so they never appear in the text search.
                if (prop.GetCustomAttribute<ColumnAttribute>()?.TypeName?.ToLower() == "xml")
                {
                    continue;
                }
                // Terms are joined with the Dynamic LINQ "or" operator "||".
                if (searchString.Length > 0)
                {
                    searchString.Append("||");
                }

                // Example: for properties Name and Code with relatedObject "Owner", this produces
                // "Owner.Name.ToLower().Contains(@0)||Owner.Code.ToLower().Contains(@0)". Here @0
                // is the first query parameter. Only the property side is lowercased, so the term
                // passed as @0 should already be lowercase for case-insensitive matching.
                searchString.Append(
                    $"{(relatedObject != null ? relatedObject + "." : "")}{prop.Name}.ToLower().Contains(@0)");
            }

            // Extra include paths are added as given, without the relatedObject prefix.
            if (include != null)
            {
                foreach (var prop in include)
                {
                    if (searchString.Length > 0)
                    {
                        searchString.Append("||");
                    }

                    searchString.Append($"{prop}.ToLower().Contains(@0)");
                }
            }

            // If no property qualifies and include is null or empty, the result is an empty
            // string.
            return searchString.ToString();
        }

        /// <summary>
        /// Parce format
        /// </summary>
        /// <param name="format">Формат</param>
        /// <param name="entity">Сущность</param>
        /// <param name="properties">Свойства</param>
        /// <returns>Результат</returns>
        public static string ParseFormat(string format, object entity, PropertyInfo[] properties)
        {
            // Templates without "{@" are returned unchanged, which avoids building the regex.
            if (string.IsNullOrEmpty(format) || format.IndexOf("{@", StringComparison.Ordinal) < 0)
            {
                return format;
            }

            // Matches {@Name} or {@Name|opt1|opt2=param}. The name cannot contain '}' or '|', and
            // the options run up to the closing brace.
            Regex ex = new Regex(@"{@(?<params>[^}|]+)(\|(?<options>[^}]+))?}");
            MatchCollection mc = ex.Matches(format);
            foreach (Match m in mc)
            {
                var propName = m.Result("${params}");
                string[] options = null;
                // Options are kept in written order and applied in that order below.
                if (!string.IsNullOrEmpty(m.Result("${options}")))
                {
                    options = m.Result("${options}").Split('|');
                }

                // Property names are matched exactly and case-sensitively.
                var property = properties.FirstOrDefault(x => x.Name == propName);
                // When there is no entity or no matching property, only the bare "{@Name}" form is
                // removed. A placeholder written with options stays in the output, because the
                // replacement text does not include them.
                if (entity == null || property == null)
                {
                    format = format.Replace(@"{@" + propName + "}", "");
                }
                else
                {
                    var value = property.GetValue(entity, null);
                    // A null property value becomes an empty string, since Convert.ToString(null)
                    // returns String.Empty.
                    var str = Convert.ToString(value, CultureInfo.CurrentCulture);
                    // Each option overwrites str in turn, so a later option sees the result of an
                    // earlier one. An example is MAXLENGTH after a date format.
                    if (options != null)
                    {
                        foreach (var s in options)
                        {
                            var option = s;
                            var optionParam = string.Empty;
                            // Splits "name=param" at '='. Only the first two parts are kept, so
                            // "DATEFORMAT=a=b" yields the param "a". An option that starts with
                            // '=' is treated as having no param.
                            if (s.IndexOf('=') > 0)
                            {
                                option = s.Split('=')[0];
                                optionParam = s.Split('=')[1];
                            }

                            // Option names are compared case-insensitively. Unknown options match
                            // no case and leave str unchanged.
                            switch (option.ToUpperInvariant())
                            {
                                case "SMARTNUMBER":
                                    // SMARTNUMBER shows zero or negative numbers as an empty
                                    // string. Positive values go through
                                    // FormatHelper.FormatNumber.
                                    var valueTmp = Convert.ToDecimal(value);
                                    str = valueTmp > decimal.Zero ? FormatHelper.FormatNumber(valueTmp) : string.Empty;

                                    break;
                                case "EXCELSMARTDATE":
                                    // A null value converts to DateTime.MinValue, so null dates
                                    // also end up empty in the next check.
                                    DateTime valueAsDateTime2 = Convert.ToDateTime(value);

                                    if (valueAsDateTime2 == DateTime.MinValue || valueAsDateTime2 == DateTime.MaxValue)
                                    {
                                        str = string.Empty;
                                    }
                                    else
                                    {
                                        // Always writes both the culture's short date and its
                                        // short time, even at midnight.
                                        str = $"{valueAsDateTime2.ToShortDateString()} {valueAsDateTime2.ToShortTimeString()}";
                                    }
                                    break;
                                case "SMARTDATE":
                                    // In this switch, "continue" moves on to the next option of
                                    // the foreach. A MinValue or null date therefore keeps its
                                    // previous text instead of being reformatted.
                                    DateTime valueAsDateTime = Convert.ToDateTime(value);

                                    if (valueAsDateTime == DateTime.MinValue)
                                    {
                                        continue;
                                    }

                                    var dateTime = new StringBuilder();
                                    // Dates in the current year are shown as day and month name,
                                    // for example "05 March". Other years use the culture's short
                                    // date. The time is appended only when it is not exactly
                                    // midnight.
                                    dateTime.Append(valueAsDateTime.Year == DateTime.Now.Year
                                        ? valueAsDateTime.ToString("dd MMMM", CultureInfo.CurrentCulture)
                                        : valueAsDateTime.ToShortDateString());
                                    if (valueAsDateTime.Hour > 0 || valueAsDateTime.Minute > 0)
                                    {
                                        dateTime.AppendFormat(", {0}", valueAsDateTime.ToShortTimeString());
                                    }

                                    str = dateTime.ToString();
                                    break;

                                case "SMARTDATEONLY":
                                    DateTime valueAsDateTimeOnly = Convert.ToDateTime(value);

                                    if (valueAsDateTimeOnly == DateTime.MinValue)
                                    {
                                        continue;
                                    }

                                    var dateTimeOnly = new StringBuilder();
                                    // Same date rule as SMARTDATE, but the time is never appended.
                                    dateTimeOnly.Append(valueAsDateTimeOnly.Year == DateTime.Now.Year
                                        ? valueAsDateTimeOnly.ToString("dd MMMM", CultureInfo.CurrentCulture)
                                        : valueAsDateTimeOnly.ToShortDateString());
                                    str = dateTimeOnly.ToString();
                                    break;

                                case "REMAINDATE":
                                    DateTime valueAsDateTimeRemain = Convert.ToDateTime(value);

                                    if (valueAsDateTimeRemain == DateTime.MinValue)
                                    {
                                        continue;
                                    }

                                    // A future time less than an hour away is shown in minutes.
                                    // Only the Minutes component of the difference is used, so 45
                                    // minutes 30 seconds shows "45мин".
                                    if (DateTime.Now < valueAsDateTimeRemain && valueAsDateTimeRemain < DateTime.Now.AddHours(1))
                                    {
                                        str = string.Format("{0}мин", (valueAsDateTimeRemain - DateTime.Now).Minutes);
                                    }
                                    else if (DateTime.Now < valueAsDateTimeRemain && valueAsDateTimeRemain < DateTime.Now.AddHours(24))
                                    {
                                        var time = (valueAsDateTimeRemain - DateTime.Now);
                                        str = string.Format("{0}ч {1}мин", time.Hours, time.Minutes);
                                    }
                                    else
                                    {
                                        // Past times and times 24 or more hours ahead get an
                                        // absolute date. ", HH:mm" is added unless the time is
                                        // exactly midnight.
                                        var dateTimeFormat = "dd.MM.yyyy";
                                        if (valueAsDateTimeRemain.Hour > 0 || valueAsDateTimeRemain.Minute > 0)
                                        {
                                            dateTimeFormat += ", HH:mm";
                                        }

                                        str = valueAsDateTimeRemain.ToString(dateTimeFormat);
                                    }

                                    break;
                                case "DATEFORMAT":
                                    DateTime valueAsDateTimeFormat = Convert.ToDateTime(value);

                                    if (valueAsDateTimeFormat == DateTime.MinValue)
                                    {
                                        continue;
                                    }

                                    // The option parameter is used as a custom date format.
                                    // Without a parameter the format string is empty, which gives
                                    // the general date and time format.
                                    str = valueAsDateTimeFormat.ToString(optionParam);
                                    break;

                                case "MAXLENGTH":
                                    // The parameter must be an integer. "MAXLENGTH" with no "=n"
                                    // passes an empty string, and Convert.ToInt32 throws
                                    // FormatException for it.
                                    var maxLength = Convert.ToInt32(optionParam, CultureInfo.InvariantCulture);
                                    if (str.Length > maxLength)
                                    {
                                        // Example: "Hello world" with MAXLENGTH=5 becomes
                                        // "Hello...". The ellipsis is added after the cut, so the
                                        // result can be up to three characters longer than the
                                        // limit.
                                        str = str.Substring(0, maxLength) + "...";
                                    }

                                    break;
                                case "BOOL":
                                    // A null value converts to false and shows the "No" resource
                                    // text.
                                    str = Convert.ToBoolean(value) ? ResourceHelper.GeneralResource("Common", "Yes", "Да") : ResourceHelper.GeneralResource("Common", "No", "Нет");
                                    break;
                                case "NULLABLEBOOL":
                                    // A null value gives an empty string. The cast requires the
                                    // value to be a bool or null and throws InvalidCastException
                                    // otherwise.
                                    str = !((bool?)value).HasValue
                                        ? string.Empty
                                        : (bool)value ? ResourceHelper.GeneralResource("Common", "Yes", "Да") : ResourceHelper.GeneralResource("Common", "No", "Нет");
                                    break;
                                case "HTML":
                                    // Escapes the raw property value in the invariant culture, not
                                    // the current str. Any earlier option's output is therefore
                                    // discarded.
                                    str = HtmlHelper.EscapeHtml(Convert.ToString(value, CultureInfo.InvariantCulture));
                                    break;
                                case "HOURSMINUTES":
                                    // Reads the current text as a whole number of minutes.
                                    // Non-integer or empty text throws FormatException.
                                    str = FormatHelper.MinutesToHoursMinutes(Convert.ToInt32(str));
                                    break;
                                case "SMARTHOURS":
                                    // Empty text shows "0". Otherwise the text is parsed as
                                    // decimal hours for FormatHelper.
                                    str = !string.IsNullOrEmpty(str) ? FormatHelper.HoursToHoursMinutes(Convert.ToDecimal(str)) : "0";
                                    break;
                                case "LITERAL":
                                    // Unlike HTML, LITERAL encodes the current str, so it can
                                    // follow other options.
                                    str = HttpUtility.HtmlEncode(str);
                                    break;
                            }
                        }
                    }

                    // Replaces every occurrence of this exact placeholder text. Later duplicate
                    // matches in the collection then find nothing left to replace.
                    format = format.Replace(m.ToString(), str);
                }
            }

            return format;
        }

        /// <summary>
        /// Parce format
        /// </summary>
        /// <param name="format">Формат</param>
        /// <param name="entity">Сущность</param>
        /// <returns>Результат разбора</returns>
        public static string ParseFormat(string format, object entity)
        {
            // Reads the properties from the runtime type of entity. A null entity throws here, so
            // the main overload's empty-placeholder path is reached only by calling it directly.
            var properties = entity.GetType().GetProperties();
            return ParseFormat(format, entity, properties);
        }


        /// <summary>
        /// Обновление сущности
        /// </summary>
        /// <typeparam name="TEntity">Сущность</typeparam>
        /// <typeparam name="TDataContext">Контекст</typeparam>
        /// <param name="entities">Сущности</param>
        /// <param name="propertyName">Свойство</param>
        /// <param name="ids">Идентификаторы</param>
        /// <param name="dc">Контекст</param>
        /// <returns>Результат обновления</returns>
        public static bool UpdateEntitySet<TEntity, TDataContext>(
            this ICollection<TEntity> entities,
            string propertyName,
            int[] ids,
            TDataContext dc)
            where TEntity : class, new()
            where TDataContext : DbContext
        {
            // Full sync: entities whose ids are missing from the array are removed as well as new
            // ones added.
            return entities.UpdateEntitySet<TEntity, TDataContext>(propertyName, ids, dc, false);
        }

        /// <summary>
        /// Обновление сущности
        /// </summary>
        /// <typeparam name="TEntity">Сущность</typeparam>
        /// <typeparam name="TDataContext">Контекст</typeparam>
        /// <param name="entities">Сущности</param>
        /// <param name="propertyName">Свойство</param>
        /// <param name="ids">Идентификаторы</param>
        /// <param name="dc">Контекст</param>
        /// <param name="appendOnly">Добавлять только</param>
        /// <returns>Результат обновления</returns>
        public static bool UpdateEntitySet<TEntity, TDataContext>(
            this ICollection<TEntity> entities,
            string propertyName,
            int[] ids,
            TDataContext dc,
            bool appendOnly)
            where TEntity : class, new()
            where TDataContext : DbContext
        {
            // Id 0 is treated as "no id" and dropped before comparing.
            ids = ids.Where(x => x != 0).ToArray();
            bool changes = false;
            // An id list that is empty after filtering removes every current entity from both the
            // DbSet and the collection. If both are empty, the else branch runs, nothing changes,
            // and the method returns false.
            if (ids.Length == 0 && entities.Any())
            {
                dc.Set<TEntity>().RemoveRange(entities);
                entities.Clear();
                changes = true;
            }
            else
            {
                var entitySet = dc.Set<TEntity>();
                // propertyName must name a public int property of TEntity. Any other name fails at
                // the reflective calls below, and any other type fails at the casts below.
                var prop = typeof(TEntity).GetProperty(propertyName);
                if (!appendOnly)
                {
                    // Works on a snapshot, because entities are removed from the collection inside
                    // the loop.
                    foreach (var entity in entities.ToList())
                    {
                        var id = (int)prop.GetValue(entity, null);
                        if (!ids.Contains(id))
                        {
                            // Marks the entity as deleted in the context and detaches it from the
                            // collection. Nothing is saved here; the changes stay tracked in dc.
                            entitySet.Remove(entity);
                            entities.Remove(entity);

                            changes = true;
                        }
                    }
                }

                // Adds a new entity with only the id property set for each id not yet present. A
                // duplicate id finds the entity added for its first occurrence and adds nothing.
                // Example: existing ids {1, 2} and ids [2, 3, 0] drop 0, remove 1 and add 3,
                // returning true.
                foreach (var id in ids)
                {
                    if (!entities.Any(e => (int)prop.GetValue(e, null) == id))
                    {
                        var entity = new TEntity();
                        prop.SetValue(entity, id, null);
                        // New entities are added only to the collection, not to the DbSet
                        // directly.
                        entities.Add(entity);

                        changes = true;
                    }
                }
            }

            // True if anything was removed or added. The caller still has to save the context.
            return changes;
        }

        /// <summary>
        ///  Order by property
        /// </summary>
        /// <typeparam name="T">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="property">Свойство</param>
        /// <returns>Результат сортировки</returns>
        public static IOrderedQueryable<T> OrderBy_<T>(this IQueryable<T> source, string property)
        {
            // Sorts by a property name or dotted path given as text, for example "Customer.Name".
            return ApplyOrder<T>(source, property, "OrderBy");
        }

        /// <summary>
        /// Reverse order by property
        /// </summary>
        /// <typeparam name="T">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="property">Свойство</param>
        /// <returns>Результат сортировки</returns>
        public static IOrderedQueryable<T> OrderByDescending_<T>(this IQueryable<T> source, string property)
        {
            return ApplyOrder<T>(source, property, "OrderByDescending");
        }

        /// <summary>
        ///  Then by property
        /// </summary>
        /// <typeparam name="T">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="property">Свойство</param>
        /// <returns>Результат сортировки</returns>
        public static IOrderedQueryable<T> ThenBy_<T>(this IOrderedQueryable<T> source, string property)
        {
            // ThenBy_ and ThenByDescending_ accept only an already ordered query, so they can
            // extend an earlier OrderBy_.
            return ApplyOrder<T>(source, property, "ThenBy");
        }

        /// <summary>
        ///  Then reverse by property
        /// </summary>
        /// <typeparam name="T">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="property">Свойство</param>
        /// <returns>Результат сортировки</returns>
        public static IOrderedQueryable<T> ThenByDescending_<T>(this IOrderedQueryable<T> source, string property)
        {
            return ApplyOrder<T>(source, property, "ThenByDescending");
        }

        /// <summary>
        /// Apply Order
        /// </summary>
        /// <typeparam name="T">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="property">Свойство</param>
        /// <param name="methodName">Метод</param>
        /// <returns>Результат сортировки</returns>
        static IOrderedQueryable<T> ApplyOrder<T>(IQueryable<T> source, string property, string methodName)
        {
            // Builds x => x.A.B from a dotted path. Each segment is looked up on the type reached
            // by the previous one.
            var props = property.Split('.');
            var type = typeof(T);
            var arg = Expression.Parameter(type, "x");
            Expression expr = arg;
            foreach (var prop in props)
            {
                // use reflection (not ComponentModel) to mirror LINQ
                var pi = type.GetProperty(prop);
                // Property names are case-sensitive. An unknown segment makes pi null, and
                // Expression.Property then throws.
                expr = Expression.Property(expr, pi);
                // After the loop, type holds the type of the last property, which becomes the sort
                // key type.
                type = pi.PropertyType;
            }

            // Queryable's ordering methods take an Expression of Func<T, TKey>. The lambda
            // therefore has to be typed with the key type found at runtime.
            var delegateType = typeof(Func<,>).MakeGenericType(typeof(T), type);
            var lambda = Expression.Lambda(delegateType, expr, arg);

            // Picks the overload with two generic arguments and two parameters (source,
            // keySelector). This excludes the overload that also takes an IComparer.
            var genericMethod = typeof(Queryable).GetMethods()
                .Single(method => method.Name == methodName
                                  && method.IsGenericMethodDefinition
                                  && method.GetGenericArguments().Length == 2
                                  && method.GetParameters().Length == 2);

            MethodInfo generic = genericMethod
                .MakeGenericMethod(typeof(T), type);

            // Invoked through reflection because TKey is known only at runtime. Queryable's
            // ordering methods return IOrderedQueryable, so the cast holds.
            object result = generic.Invoke(null, new object[] { source, lambda });
            return (IOrderedQueryable<T>)result;
        }

        /// <summary>
        /// Расширение для возврата всех вложенных элементов
        /// </summary>
        /// <typeparam name="T">Тип</typeparam>
        /// <param name="source">список</param>
        /// <param name="fnRecurse">лямбда</param>
        /// <returns>Результат выполнения</returns>
        public static IEnumerable<T> Traverse<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> fnRecurse)
        {
            // Depth-first pre-order: each item is yielded before all of its descendants. Example:
            // root A with children B and C, where B has child D, gives A, B, D, C.
            foreach (T item in source)
            {
                yield return item;

                // The child function is called lazily, only after the parent has been consumed.
                // There is no visited set, so it must describe a tree; a cycle never ends.
                IEnumerable<T> seqRecurse = fnRecurse(item);

                // A null child sequence counts as a leaf.
                if (seqRecurse != null)
                {
                    foreach (T itemRecurse in seqRecurse.Traverse(fnRecurse))
                    {
                        yield return itemRecurse;
                    }
                }
            }
        }

        /// <summary>
        /// Копирование свойств из одного объекта в другой
        /// </summary>
        /// <typeparam name="T">Объект кастования</typeparam>
        /// <param name="myobj">Исходный объект</param>
        /// <returns>Новый объект</returns>
        public static T Cast<T>(this object myobj)
        {
            var objT = typeof(T);
            // For a Castle DynamicProxy type, the proxy's base type is instantiated instead of the
            // proxy class itself.
            if (typeof(IProxyTargetAccessor).IsAssignableFrom(objT))
            {
                objT = objT.BaseType ?? objT;
            }

            // Passing false allows only a public parameterless constructor. A type without one
            // throws.
            var obj = Activator.CreateInstance(objT, false);

            // The list of properties comes from the instantiated type, which can be the proxy's
            // base type.
            var memberInfos = obj.GetType().GetMembers().Where(memberInfo => memberInfo.MemberType == MemberTypes.Property).ToArray();

            foreach (var memberInfo in memberInfos.Where(memberInfo => memberInfos.Select(c => c.Name).ToList().Contains(memberInfo.Name)).ToList())
            {
                // Attribute and type checks are read from T's own property of the same name.
                var info = typeof(T).GetProperty(memberInfo.Name);
                // Key, NotMapped and ICollection-typed properties are not copied. The new object
                // keeps defaults for its key and its collections.
                if (info.GetCustomAttributes(typeof(KeyAttribute), true).Length == 0 &&
                    info.GetCustomAttributes(typeof(NotMappedAttribute), true).Length == 0 &&
                    !info.PropertyType.Name.StartsWith("ICollection"))
                {
                    var sourceInfo = myobj.GetType().GetProperty(memberInfo.Name);
                    // Copies only when the source object has a same-named property that is
                    // writable. Other properties keep their defaults.
                    if (sourceInfo == null || !sourceInfo.CanWrite)
                    {
                        continue;
                    }

                    var value = sourceInfo.GetValue(myobj, null);
                    // The source value is assigned as it is. A property type that does not fit the
                    // target property makes SetValue throw.
                    info.SetValue(obj, value, null);
                }
            }

            return (T)obj;
        }

        /// <summary>
        /// Проверка диапазона допустимых расширений
        /// </summary>
        /// <param name="fileNames">список файлов</param>
        /// <param name="allowedFileTypes">допустимые расширения</param>
        /// <returns>результат проверки</returns>
        public static bool CheckExtentionValid(this string[] fileNames, string[] allowedFileTypes)
        {
            // Every name must pass. An empty array of names returns true.
            return fileNames.All(fileName => CheckExtentionValid(fileName, allowedFileTypes));
        }

        /// <summary>
        /// Проверка расширения
        /// </summary>
        /// <param name="fileName">файл</param>
        /// <param name="allowedFileTypes">допустимые расширения</param>
        /// <returns>результат проверки</returns>
        public static bool CheckExtentionValid(this string fileName, string[] allowedFileTypes)
        {
            // Each extension is turned into a case-insensitive alternation, one character class
            // per letter. Example: ["pdf", "Jpg"] gives ^.*\.(([pP][dD][fF])|([jJ][pP][gG]))$.
            var regexItem = new List<string>();
            foreach (var value in allowedFileTypes)
            {
                var wrappedChars = value.ToCharArray().Select((item) =>
                {
                    // Characters without case, such as digits, map to themselves and give a class
                    // like "[11]". The extensions are inserted without escaping, so they should
                    // contain only plain letters and digits.
                    var upperLetter = Char.IsLower(item) ? Char.ToUpper(item) : Char.ToLower(item);
                    return "[" + item.ToString() + upperLetter.ToString() + "]";
                }).ToArray();

                regexItem.Add("(" + string.Join("", wrappedChars) + ")");
            }

            // A dot must come right before the extension. With no allowed types the group is
            // empty, so only names that end in a dot match.
            var patternItems = "^.*\\.(" + string.Join("|", regexItem.ToArray()) + ")$";
            return Regex.IsMatch(fileName, patternItems);
        }



        /// <summary>
        /// Получить объект с текущим языком
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Результат получения</returns>
        public static string GetOnlyCurrentLanguageText(this XElement data)
        {
            // Element names are the two-letter culture code with its first letter capitalized, for
            // example "ru" becomes "Ru".
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            if (data == null)
            {
                return string.Empty;
            }

            language = char.ToUpper(language[0]) + language.Substring(1);

            // Returns only the current language's text, with no fallback to other languages. A
            // missing or empty element gives an empty string.
            return data.Element(language) != null && !string.IsNullOrEmpty(data.Element(language).Value) ?
                data.Element(language)?.Value ?? "" : string.Empty;
        }

        /// <summary>
        /// Установить объект с текущим языком
        /// </summary>
        /// <param name="stringData">Данные</param>
        /// <returns>Результат получения</returns>
        public static string GetCurrentLanguageText(this string stringData)
        {
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            // A null string gives an empty result. Text that is not well-formed XML throws
            // XmlException in XElement.Parse.
            return (stringData != null ? XElement.Parse(stringData) : null).GetCurrentLanguageText();
        }

        /// <summary>
        /// Установить объект с текущим языком
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Результат получения</returns>
        public static string GetCurrentLanguageText(this XElement data)
        {
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            // Delegates to the language overload with the current culture's code, with no
            // shortening.
            return data.GetCurrentLanguageText(language);
        }

        /// <summary>
        /// Получить объект с текущим языком
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="str">Новое значение</param>
        /// <returns>Результат получения</returns>
        public static string GetCurrentLanguageTextEdit(this XElement data, string str)
        {
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            // Same lookup as the read overloads, but the chosen element's value is overwritten
            // with str.
            return data.GetCurrentLanguageText(language, str);
        }

        /// <summary>
        /// Получить объект с текущим языком
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="shot">Укоротить текст</param>
        /// <returns>Результат получения</returns>
        public static string GetCurrentLanguageTextShot(this XElement data, bool shot)
        {
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            // Same lookup, optionally cut to ten characters.
            return data.GetCurrentLanguageText(language, shot);
        }

        /// <summary>
        /// Получить объект с текущим языком
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="language">Язык</param>
        /// <param name="shot">Укоротить текст</param>
        /// <returns>Результат получения</returns>
        public static string GetCurrentLanguageText(this XElement data, string language, bool shot = false)
        {
            if (data == null)
            {
                return string.Empty;
            }

            // Only the first letter is uppercased, so "en" becomes "En". An empty language string
            // throws IndexOutOfRangeException.
            language = char.ToUpper(language[0]) + language.Substring(1);

            XElement element;

            // Order of preference: the requested language if it is non-empty, then "En" if it is
            // non-empty, then the first child with any text.
            if (data.Element(language) != null && !string.IsNullOrEmpty(data.Element(language).Value))
            {
                element = data.Element(language);
            }
            else if (data.Element("En") != null && !string.IsNullOrEmpty(data.Element("En").Value))
            {
                element = data.Element("En");
            }
            else
            {
                // The first non-empty child value is returned directly, so the shot truncation
                // below does not apply to this fallback.
                var firstValue = data.Elements().Select(x => x.Value).FirstOrDefault(x => !string.IsNullOrEmpty(x));
                if (firstValue != null)
                {
                    return firstValue;
                }

                // Reached only when every child is empty. The first node is cast to XElement, so a
                // first node that is text or a comment throws InvalidCastException. With no nodes
                // at all, element is null and "" is returned.
                element = (XElement)data.FirstNode;
            }

            if (element != null)
            {
                if (!shot)
                {
                    return element.Value;
                }
                else
                {
                    // Shortening keeps the first ten characters and adds "...". For example,
                    // "Description text" becomes "Descriptio...".
                    if (element.Value.Length <= 10)
                    {
                        return element.Value;
                    }
                    else
                    {
                        return element.Value.Substring(0, 10) + "...";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Получить объект с текущим языком
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="language">Язык</param>
        /// <param name="str">Новое значение</param>
        /// <param name="shot">Укоротить текст</param>
        /// <returns>Результат получения</returns>
        public static string GetCurrentLanguageText(this XElement data, string language, string str, bool shot = false)
        {
            if (data == null)
            {
                return string.Empty;
            }

            language = char.ToUpper(language[0]) + language.Substring(1);

            XElement element;

            // Picks the element to edit with the same preference as the read-only overload.
            if (data.Element(language) != null && !string.IsNullOrEmpty(data.Element(language).Value))
            {
                element = data.Element(language);
            }
            else if (data.Element("En") != null && !string.IsNullOrEmpty(data.Element("En").Value))
            {
                element = data.Element("En");
            }
            else
            {
                var firstValue = data.Elements().Select(x => x.Value).FirstOrDefault(x => !string.IsNullOrEmpty(x));
                if (firstValue != null)
                {
                    // When the text comes from the first-non-empty fallback, it is returned
                    // without writing str anywhere.
                    return firstValue;
                }

                element = (XElement)data.FirstNode;
            }

            // Writes into data itself, so the caller's XElement is changed in place.
            element?.SetValue(str);

            if (element != null)
            {
                if (!shot)
                {
                    return element.Value;
                }
                else
                {
                    if (element.Value.Length <= 10)
                    {
                        return element.Value;
                    }
                    else
                    {
                        return element.Value.Substring(0, 10) + "...";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Установить значения для всех языков
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Результат установки</returns>
        public static XElement SetLanguageXmlNull(this XElement data)
        {
            // The argument is not used. A new <Language><En/></Language> with a single empty
            // English entry is always returned.
            return new XElement("Language", new XElement("En"));
        }

        /// <summary>
        /// Установить текущий текст
        /// </summary>
        /// <param name="text">Текст</param>
        /// <param name="data">Данные</param>
        /// <returns>Результат установки</returns>
        public static XElement SetOnlyCurrentLanguageText(this string text, XElement data)
        {
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            language = char.ToUpper(language[0]) + language.Substring(1);
            var result = new XElement("Language");
            if (data != null)
            {
                // Copies every descendant element of data into a new flat "Language" element.
                // Nested elements are flattened, and data itself is not changed.
                foreach (var item in data.DescendantNodes().Where(x => x.NodeType == XmlNodeType.Element))
                {
                    result.Add(new XElement(((XElement)item).Name, ((XElement)item).Value));
                }
            }

            // Empty or null text clears the current language's value but keeps the element and all
            // other languages.
            if (result.Element(language) != null)
            {
                result.Element(language).Value = string.IsNullOrEmpty(text) ? "" : text;
            }
            else
            {
                if (string.IsNullOrEmpty(text))
                {
                    // Example: <Language><En>Hi</En></Language> with culture "ru" and text "X"
                    // becomes <Language><En>Hi</En><Ru>X</Ru></Language>.
                    result.Add(new XElement(language));
                }
                else
                {
                    result.Add(new XElement(language, text));
                }
            }

            return result;
        }

        /// <summary>
        /// Проверить значения на других языках
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Результат установки</returns>
        public static bool HasValuesInOtherLanguages(this XElement data)
        {
            if (data == null)
            {
                return false;
            }

            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            language = char.ToUpper(language[0]) + language.Substring(1);
            // True if any descendant element other than the current language's has non-empty text.
            // Null data gives false.
            return data.DescendantNodes().Where(x => x.NodeType == XmlNodeType.Element).Select(x => (XElement)x).Any(x => x.Name != language && !string.IsNullOrEmpty(x.Value));
        }

        /// <summary>
        /// Установить текущий текст
        /// </summary>
        /// <param name="text">Текст</param>
        /// <param name="data">Данные</param>
        /// <returns>Результат установки</returns>
        public static XElement SetCurrentLanguageText(this string text, XElement data)
        {
            // Sets the text without the comma-count check.
            return SetCurrentLanguageText(text, data, false);
        }

        /// <summary>
        /// Установить текущий текст
        /// </summary>
        /// <param name="text">Текст</param>
        /// <param name="data">Данные</param>
        /// <param name="checkArray">Проверять в массиве</param>
        /// <returns>Результат установки</returns>
        public static XElement SetCurrentLanguageText(this string text, XElement data, bool checkArray)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Empty text discards every existing language and returns only an empty "En".
                // SetOnlyCurrentLanguageText keeps the other languages in this case.
                return new XElement("Language", new XElement("En"));
            }
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            language = char.ToUpper(language[0]) + language.Substring(1);
            var result = new XElement("Language");
            if (data != null)
            {
                // Builds a flat copy of all language elements, as in SetOnlyCurrentLanguageText,
                // and then sets or adds the current language's text.
                foreach (var item in data.DescendantNodes().Where(x => x.NodeType == XmlNodeType.Element))
                {
                    result.Add(new XElement(((XElement)item).Name, ((XElement)item).Value));
                }
            }

            if (result.Element(language) != null)
            {
                result.Element(language).Value = text;
            }
            else
            {
                result.Add(new XElement(language, text));
            }
            if (checkArray)
            {
                // Counts commas in each language's text and ignores texts that have none. More
                // than one distinct non-zero count fails. Example: "a,b,c" (2) and "x,y" (1)
                // throw; "a,b" and "c" (0, ignored) pass.
                var i = result.DescendantNodes().Where(x => x.NodeType == XmlNodeType.Element).Select(x => ((XElement)x).Value.Count(s => s == ',')).Where(x => x != 0).Distinct().Count();
                if (i > 1)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Common.LanguageItemsCount"));
                }
            }
            return result;
        }

        /// <summary>
        /// Возвращает элементы с уникальным ключом.
        /// </summary>
        /// <typeparam name="TSource">Источник</typeparam>
        /// <typeparam name="TKey">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="keySelector">Селектор</param>
        /// <returns>Результат проверки</returns>
        public static IEnumerable<TSource> DistinctBy_<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector) where TKey : IComparable<TKey>
        {
            // The key type must implement IComparable<TKey>, although only hashing and equality
            // are used for the check.
            return DistinctByIterator<TSource, TKey>(source, keySelector);
        }

        /// <summary>
        /// Сравнивает элементы и возвращает только уникальные
        /// </summary>
        /// <typeparam name="TSource">Источник</typeparam>
        /// <typeparam name="TKey">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="keySelector">Селектор</param>
        /// <returns>Результат проверки</returns>
        private static IEnumerable<TSource> DistinctByIterator<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector) where TKey : IComparable<TKey>
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }
            var knownKeys = new HashSet<TKey>();
            // Keeps the first element for each key and preserves source order. Results are built
            // at once with ToList, so the argument checks and keySelector run at call time and the
            // set is not reused across enumerations.
            return source.Where(element => knownKeys.Add(keySelector(element))).ToList();
        }

        /// <summary>
        /// Метод расширения для вычисления суммы с учетом null
        /// </summary>
        /// <param name="source">Исходные данные</param>
        /// <returns>Результат</returns>
        public static int? SumNullable(this IEnumerable<int?> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // The sum stays null until a non-null value appears. Empty or all-null input returns
            // null rather than 0.
            int? sum = null;
            foreach (int? num in source)
            {
                if (num != null)
                {
                    // Example: [null, 2, null, 3] gives 5. The checked context throws
                    // OverflowException if the total passes int.MaxValue.
                    sum = checked((sum ?? 0) + (num ?? 0));
                }
            }

            return sum;
        }

        /// <summary>
        /// Метод расширения для вычисления суммы с учетом null
        /// </summary>
        /// <typeparam name="TSource">Тип</typeparam>
        /// <param name="source">Исходные данные</param>
        /// <param name="selector">Селектор</param>
        /// <returns>Результат</returns>
        public static int? SumNullable<TSource>(this IEnumerable<TSource> source, Func<TSource, int?> selector)
        {
            // Projects each item to int? and applies the same null-aware sum.
            return source.Select(selector).SumNullable();
        }

        /// <summary>
        /// Проверяет используя шаблон
        /// </summary>
        /// <param name="source">Исходные данные</param>
        /// <param name="searchString">Шаблон поиска</param>
        /// <returns>Результат</returns>
        public static bool WildcardedContains(this IEnumerable<string> source, string searchString)
        {
            foreach (string stringItem in source)
            {
                // Stops at the first item that matches through the string-level
                // WildcardedContains. An empty source returns false.
                if (stringItem.WildcardedContains(searchString))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Получает результат в соответствии с поиском
        /// </summary>
        /// <param name="source">Исходные данные</param>
        /// <param name="searchString">Шаблон поиска</param>
        /// <returns>Результат</returns>
        public static int WildcardedIndexOf(this IEnumerable<string> source, string searchString)
        {
            int index = 0;
            foreach (string stringItem in source)
            {
                if (stringItem.WildcardedContains(searchString))
                {
                    // Zero-based position of the first matching item. -1 means no item matched.
                    return index;
                }

                index++;
            }

            return -1;
        }
       
    }
}
