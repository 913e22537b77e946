using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Web;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Web.Toolkit;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Filter on a tree path column (e.g. Creator.Company.Path): 1 equal, 2 equal or child,
    /// 3 is in. The value is a comma-separated list of paths.
    /// </summary>
    public class TreeFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity> where TEntity : class, new()
    {
        private string _column;
        private readonly string _caption;
        private readonly IQueryable<PathEntity> _dictionary;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly string _autoCompleteUrl;
        private readonly string _selectUrl;
        private string _value;
        private int _type;
        private readonly string[] _types =
        {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в")
        };

        public string Column { get => _column; set => _column = value; }
        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);
        private string ColumnId => _column.Replace('.', '_');

        public TreeFilterCondition(string column, string caption, IQueryable<PathEntity> dictionary, string classes)
            : this(column, caption, dictionary, "Path", "FullName", classes) { }

        public TreeFilterCondition(string column, string caption, IQueryable<PathEntity> dictionary, string valuefield = "Path", string displayfield = "FullName", string classes = "",
            string referenceControl = "company.ivp/Search", string selectUrl = "company.ivp/SelectList")
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
            _autoCompleteUrl = referenceControl;
            _selectUrl = selectUrl;
        }

        private string[] Paths => string.IsNullOrEmpty(_value) ? new string[0] : _value.Split(',').Where(p => p.Length > 0).ToArray();

        public IQueryable<TEntity> Filter(IQueryable<TEntity> list) => Apply(list, _column);

        /// <summary>
        /// Applies the same condition to another entity set by its own Path column (e.g. the
        /// companies listed in a report).
        /// </summary>
        public IQueryable<T> GetFilter<T>(IQueryable<T> list) where T : class => Apply(list, "Path");

        private IQueryable<T> Apply<T>(IQueryable<T> list, string column)
        {
            var paths = Paths;
            if (_type < 1 || paths.Length == 0)
            {
                return list;
            }
            switch (_type)
            {
                case 1: return list.Where($"{column} == @0", paths[0]);
                case 2: return list.Where($"{column}.StartsWith(@0)", paths[0]);
                case 3: return list.Where($"@0.Contains({column})", paths);
                default: return list;
            }
        }

        public string Render()
        {
            var paths = Paths;
            var dt = paths.Length > 0 && _dictionary != null
                ? DataBinder.EvalDataSource(_dictionary.Where(x => paths.Contains(x.Path)), _displayField, _valueField)
                : new DataTable();
            return FilterHelper.RenderAutocomplete(_caption, ColumnId, _type, dt, _types, _displayField, _valueField, false, "",
                _autoCompleteUrl, _selectUrl, false, _classes);
        }

        public void Init(NameValueCollection req)
        {
            _value = req["flt" + ColumnId];
            if (!string.IsNullOrEmpty(req["ftt" + ColumnId]))
            {
                int.TryParse(req["ftt" + ColumnId], out _type);
            }
            else
            {
                _value = null;
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            return _type <= 0 ? string.Empty : $"ftt{ColumnId}={_type}&flt{ColumnId}={HttpUtility.UrlEncode(_value)}";
        }

        public string ToSQLString()
        {
            return string.Empty;
        }
    }
}
