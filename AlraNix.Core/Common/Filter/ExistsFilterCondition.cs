using System.Linq;
using System.Linq.Dynamic.Core;
using AlraNix.Common.Helpers;
using AlraNix.Web.Toolkit;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Yes/no filter on whether a child collection (e.g. TaskFiles, joined by parentColumn TaskId)
    /// has any row.
    /// </summary>
    public class ExistsFilterCondition<TEntity> : BoolFilterCondition<TEntity>, IFilterCondition<TEntity> where TEntity : class, new()
    {
        private readonly string _parentColumn;

        public ExistsFilterCondition(string childProperty, string parentColumn, string caption, string classes = "")
            : base(childProperty, caption, classes)
        {
            _parentColumn = parentColumn;
        }

        private int Type;

        public new void Init(System.Collections.Specialized.NameValueCollection req)
        {
            base.Init(req);
            int.TryParse(req["ftt" + SafeColumn], out Type);
        }

        public new IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            switch (Type)
            {
                case 1: return list.Where($"{Column}.Any()");
                case 2: return list.Where($"!{Column}.Any()");
                default: return list;
            }
        }

        public new string ToSQLString()
        {
            var sql = $"EXISTS(SELECT NULL FROM {Inflector.Singularize(Column)} AS [e0] WHERE [e0].{_parentColumn} = [t0].[Id])";
            switch (Type)
            {
                case 1: return sql;
                case 2: return "NOT " + sql;
                default: return string.Empty;
            }
        }
    }
}
