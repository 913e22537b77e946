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
    /// Filter on one column holding a user id, picked by autocomplete: 1 is in, 2 is not in,
    /// 3 defined, 4 undefined. Id 0 stands for the current user.
    /// </summary>
    public class UserSelectFilterCondition<TEntity, SubEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
        where SubEntity : class, IEntity, new()
    {
        private string _column;
        private readonly string _caption;
        private readonly IQueryable<SubEntity> _dictionary;
        private readonly int _userId;
        private readonly string _autoCompleteUrl;
        private readonly string _selectUrl;
        private readonly string _valueField;
        private readonly string _displayField;
        protected string _value;
        protected int _type;
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

        public string Column { get => _column; set => _column = value; }
        public bool Active => _type > 2 || (_type > 0 && !string.IsNullOrEmpty(_value));
        public bool AutoQuery { get; set; }
        private string ColumnId => _column.Replace('.', '_');

        public UserSelectFilterCondition(string column, string caption, IQueryable<SubEntity> dictionary, int userid, string service = null, string redirectUrl = null, string classes = "", string valuefield = "Id", string displayfield = "Name")
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            _userId = userid;
            _autoCompleteUrl = service;
            _selectUrl = redirectUrl;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            if (_type == 3)
            {
                return list.Where(_column + " != null");
            }
            if (_type == 4)
            {
                return list.Where(_column + " == null");
            }
            var ids = RequestHelper.GetIdsFromString(_value);
            if (_type < 1 || ids == null || ids.Length == 0)
            {
                return list;
            }
            var userIds = ids.Select(id => id > 0 ? id : _userId).Distinct();
            var where = _type == 1
                ? string.Join(" || ", userIds.Select(id => $"{_column} == {id}"))
                : $"({string.Join(" && ", userIds.Select(id => $"{_column} != {id}"))}) || {_column} == null";
            return list.Where(where);
        }

        public string Render()
        {
            var ids = RequestHelper.GetIdsFromString(_value) ?? new int[0];
            var dt = ids.Length > 0 && _dictionary != null ? DataBinder.EvalDataSource(_dictionary.Where(x => ids.Contains(x.Id)), _displayField, _valueField) : new DataTable();
            return FilterHelper.RenderAutocomplete(_caption, ColumnId, _type, dt, _types, _displayField, _valueField, false, "fttselect",
                _autoCompleteUrl, _selectUrl, _type > 2, _classes, "width=\"100%\"", true, ids.Contains(0), AutoQuery);
        }

        public void Init(NameValueCollection req)
        {
            _value = req["flt" + ColumnId];
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : null;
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
            return _type <= 0 ? string.Empty : $"ftt{ColumnId}={_type}&flt{ColumnId}={_value}";
        }

        public string ToSQLString()
        {
            var ids = RequestHelper.GetIdsFromString(_value);
            switch (_type)
            {
                case 3: return $"[t0].{_column} IS NOT NULL";
                case 4: return $"[t0].{_column} IS NULL";
                case 1:
                case 2:
                    if (ids == null || ids.Length == 0) return string.Empty;
                    var list = string.Join(",", ids.Select(id => id > 0 ? id : _userId));
                    return _type == 1 ? $"[t0].{_column} IN ({list})" : $"([t0].{_column} IS NULL OR [t0].{_column} NOT IN ({list}))";
                default: return string.Empty;
            }
        }
    }
}
