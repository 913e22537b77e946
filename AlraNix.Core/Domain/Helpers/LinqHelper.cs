/*
 * Holds assorted extensions. One writes a MailMessage into raw message bytes through the
 * framework's non-public mail writer. Two build nested group trees, one from dynamic LINQ selector
 * strings and one from delegates. Another applies a string-based Select to an untyped IQueryable,
 * and the last adds items to any ICollection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Reflection;

namespace AlraNix.Domain.Helpers
{
    public static class LinqHelper
    {
        public static byte[] ToEml(this MailMessage message)
        {
            Type mailWriterType = typeof(SmtpClient).Assembly.GetType("System.Net.Mail.MailWriter");

            using var memoryStream = new MemoryStream();

            // The writer is created through its non-public constructor over the memory stream, and
            // the non-public Send is called with it and two true flags.
            object mailWriter = mailWriterType.GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(Stream) },
                null).Invoke(new object[] { memoryStream });

            typeof(MailMessage)
                .GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(message, 
                    BindingFlags.Instance | BindingFlags.NonPublic, 
                    null, 
                    new[] { mailWriter, true, true }, null);

            // Closing the writer before ToArray lets it finish writing into the stream.
            mailWriter.GetType()
                .GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(mailWriter, 
                    BindingFlags.Instance | BindingFlags.NonPublic, 
                    null, 
                    new object[] { }, null);

            return memoryStream.ToArray();
        }

        public static IEnumerable<TaskGroupReport.GroupResult> GroupByMany<TElement>(this IEnumerable<TElement> elements, params string[] groupSelectors)
        {
            var groupSelectorsFunc = new List<Func<TElement, object>>(groupSelectors.Length);

            // Each selector string, e.g. "Customer.Name", is compiled into a delegate over
            // TElement.
            groupSelectorsFunc.AddRange(groupSelectors.Select(selector => (Func<TElement, object>)System.Linq.Dynamic.Core.DynamicExpressionParser.ParseLambda(typeof(TElement), typeof(object), selector).Compile()));

            // Only the first selector guards against nulls. "Customer.Address.City" gives
            // "it.Customer!=null && it.Customer.Address!=null", while a single segment like
            // "Status" keeps itself and gives "it.Status!=null", dropping elements whose key is
            // null.
            var groupSelectorArr = groupSelectors.First().Split('.').ToList();
            string notNullWhere = ""; var listWhere = new List<string>();
            if (groupSelectorArr.Count > 1) groupSelectorArr.RemoveAt(groupSelectorArr.Count - 1);
            foreach (var s in groupSelectorArr)
            {
                if (!String.IsNullOrEmpty(notNullWhere)) notNullWhere += ".";
                notNullWhere += s;
                listWhere.Add(String.Format("it.{0}!=null", notNullWhere));
            }

            string whereString = String.Join(" && ", listWhere.ToArray());
            var q = elements.AsQueryable().Where(whereString)
                .GroupByMany(groupSelectorsFunc.ToArray()).ToArray();
            // No matching groups yields null instead of an empty sequence.
            if (q.Any()) return q;
            return null;
        }

        /// <summary>
        /// Groups by the first delegate and recurses with the rest; the innermost groups get
        /// SubGroups of null. Nothing here is materialized, so counts and subgroups are recomputed
        /// each time the result is enumerated.
        /// </summary>
        public static IEnumerable<TaskGroupReport.GroupResult> GroupByMany<TElement>(this IEnumerable<TElement> elements, params Func<TElement, object>[] groupSelectors)
        {
            if (groupSelectors.Any())
            {
                var selector = groupSelectors.First();
                var nextSelectors = groupSelectors.Skip(1).ToArray();

                return elements.GroupBy(selector).Select(g =>
                    new TaskGroupReport.GroupResult
                    {
                        Key = g.Key,
                        Count = g.Count(),
                        Items = g,
                        SubGroups = g.GroupByMany(nextSelectors)
                    });
            }
            else return null;
        }

        public static IQueryable<TResult> Select<TResult>(this IQueryable source, string selector, params object[] values)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }
            LambdaExpression lambda = System.Linq.Dynamic.Core.DynamicExpressionParser.ParseLambda(source.ElementType, typeof(TResult), selector, values);
            // Builds a Queryable.Select call into the expression tree, so the query provider
            // translates the parsed lambda instead of running it in memory; values fill the @0, @1
            // placeholders in the selector.
            return source.Provider.CreateQuery<TResult>(Expression.Call(typeof(Queryable), "Select", new Type[] { source.ElementType, typeof(TResult) }, new Expression[] { source.Expression, Expression.Quote(lambda) }));
        }

        /// <summary>
        /// Adds items one by one, so it works on any ICollection, not only List.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> entities) where T : class
        {
            foreach (var entity in entities)
            {
                source.Add(entity);
            }
        }
    }
}
