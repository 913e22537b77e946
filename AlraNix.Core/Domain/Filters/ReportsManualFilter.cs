/*
 * Wraps ManualFilterCondition for reports, adding a query-string form of the value and a flag that
 * records whether the value mentions TaskExpenses.
 */
using AlraNix.Common.Filter;
using System.Linq;

namespace AlraNix.Domain.Filters
{
    public class ReportsManualFilter<TEntity> : ManualFilterCondition<TEntity> where TEntity : class, new()
    {
        public bool IsExpanses;

        public ReportsManualFilter(string column, string caption, string classes, EntityTypes entityType) :
            base(column, caption, classes, entityType)
        {
            IsExpanses = false;
        }

        public override string ToString()
        {
            var tmp_value = GetValue();
            if (!string.IsNullOrEmpty(tmp_value))
            {
                // Encoding & as %26 stops it from being read as the start of a new query-string
                // pair.
                tmp_value = tmp_value.Replace("&", "%26");
                tmp_value = tmp_value.Replace("\"", "%22");
                return string.Format("flt{0}={1}", GetColumn(), tmp_value);
            }

            return string.Empty;
        }

        public override IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            // Recomputed on each Filter call, so it reflects the current value only after
            // filtering.
            IsExpanses = GetValue().Contains("TaskExpenses");
            return base.Filter(list);
        }
    }
}
