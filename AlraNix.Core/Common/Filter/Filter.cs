/*
 * Holds a set of filter conditions, loads their state from request values, and applies them to a
 * query or serializes them. Each entry in Conditions narrows the query in turn, so they combine as
 * AND. OrConditions are grouped by GroupName: criteria within a group are joined with And, the
 * groups are joined with Or, and the result is applied as one Where. Conditions get their state in
 * Init, so the results of ApplyFilter and the serializers depend on what Init last read. Serialize
 * and SerializeFilterColumns join each condition's ToString output with "&", and SerializeToSQL
 * joins ToSQLString output with AND.
 */
using AlraNix.Specifications;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace AlraNix.Common.Filter
{
    public class Filter<TEntity> : IFilter
        where TEntity : class, new()
    {
        public string Name { get; set; }

        /// <summary>
        /// ApplyFilter casts every element to IFilterCondition&lt;TEntity&gt;.
        /// </summary>
        public List<IFilterCondition> Conditions { get; set; }

        /// <summary>
        /// ApplyFilter casts every element to IOrFilterCondition&lt;TEntity&gt;.
        /// </summary>
        public List<IFilterCondition> OrConditions { get; set; }

        public bool IsCommon { get; set; }

        public Filter()
        {
            Conditions = new List<IFilterCondition>();
            OrConditions = new List<IFilterCondition>();
        }

        public void Init(NameValueCollection state)
        {
            foreach (var condition in Conditions)
            {
                condition.Init(state);
            }
            foreach (var condition in OrConditions)
            {
                condition.Init(state);
            }
        }

        public IQueryable<TEntity> ApplyFilter(IQueryable<TEntity> query)
        {
            if (Conditions != null)
            {
                // Aggregate passes the query through each condition in list order. Cast throws if
                // an element does not implement IFilterCondition<TEntity>.
                query = Conditions.Cast<IFilterCondition<TEntity>>().Aggregate(query,
                    (current, condition) => condition.Filter(current));
            }

            if (OrConditions != null && OrConditions.Count > 0)
            {
                ISpecification<TEntity> spec = null;
                // Conditions with the same GroupName, a null name included, form one group.
                foreach (var gr in OrConditions.Cast<IOrFilterCondition<TEntity>>().GroupBy(s => s.GroupName))
                {
                    ISpecification<TEntity> orSpec = null;
                    foreach (var c in gr)
                    {
                        var criteria = c.OrFilter();
                        // Null criteria are skipped, and a group with none adds nothing. Groups A
                        // {a1, a2} and B {b1} give (a1 And a2) Or b1, and if every group is empty
                        // the query is left unchanged.
                        if (criteria != null)
                        {
                            orSpec = orSpec == null ? criteria : orSpec.And(criteria);
                        }
                    }
                    if (orSpec != null)
                    {
                        spec = spec == null ? orSpec : spec.Or(orSpec);
                    }
                }
                if (spec != null)
                {
                    query = query.Where(spec.Predicate);
                }
            }
            return query;
        }


        /// <summary>
        /// Skips conditions whose Column is listed and appends "&amp;" after each non-empty string,
        /// so a non-empty result ends with "&amp;".
        /// </summary>
        public string Serialize(params string[] excludedColumns)
        {
            var state = new StringBuilder();
            foreach (var c in Conditions.Where(c => !excludedColumns.Contains(c.Column)))
            {
                string cond = c.ToString();
                if (!string.IsNullOrEmpty(cond))
                {
                    state.Append(cond).Append("&");
                }
            }
            foreach (var c in OrConditions.Where(c => !excludedColumns.Contains(c.Column)))
            {
                string cond = c.ToString();
                if (!string.IsNullOrEmpty(cond))
                {
                    state.Append(cond).Append("&");
                }
            }
            return state.ToString();
        }

        /// <summary>
        /// Keeps only the listed columns, so calling it with no columns returns an empty string.
        /// </summary>
        public string SerializeFilterColumns(params string[] needColumns)
        {
            var state = new StringBuilder();
            foreach (var c in Conditions.Where(c => needColumns.Contains(c.Column)))
            {
                string cond = c.ToString();
                if (!string.IsNullOrEmpty(cond))
                {
                    state.Append(cond).Append("&");
                }
            }
            foreach (var c in OrConditions.Where(c => needColumns.Contains(c.Column)))
            {
                string cond = c.ToString();
                if (!string.IsNullOrEmpty(cond))
                {
                    state.Append(cond).Append("&");
                }
            }
            return state.ToString();
        }

        /// <summary>
        /// Each non-empty SQL condition is followed by " AND ".
        /// </summary>
        public string SerializeToSQL(params string[] excludedColumns)
        {
            var state = new StringBuilder();
            foreach (var c in Conditions.Where(c => !excludedColumns.Contains(c.Column)))
            {
                string cond = c.ToSQLString();
                if (!string.IsNullOrEmpty(cond))
                {
                    state.Append(cond).Append(" AND ");
                }
            }

            foreach (var c in OrConditions.Where(c => !excludedColumns.Contains(c.Column)))
            {
                string cond = c.ToSQLString();
                if (!string.IsNullOrEmpty(cond))
                {
                    state.Append(cond).Append(" AND ");
                }
            }
            // Removing the last four characters drops "AND " from the final separator and leaves a
            // trailing space.
            if (state.Length > 0)
            {
                state.Remove(state.Length - 4, 4);
            }
            return state.ToString();
        }
    }
}
