using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Web;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Web.Toolkit;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Filter by the users of a child collection (childProperty, e.g. TaskExecutors, matched on
    /// parentField, e.g. UserId). Options: 1 equal, 2 not equal, 3 contains any, 4 contains none,
    /// 5 contains all, 6 not all, 7 defined, 8 undefined. Id 0 stands for the current user.
    /// </summary>
    public class UserRelationFilterCondition<TEntity, SubEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
        where SubEntity : class, IEntity, new()
    {
        protected readonly string _caption;
        protected string _value;
        protected readonly string _childProperty;
        protected string _parentField;
        protected readonly string _parentColumn;
        protected readonly string _autoCompleteUrl;
        protected readonly string _selectUrl;
        protected readonly int _userId;
        protected readonly string _valueField;
        protected readonly string _displayField;
        protected readonly IQueryable<SubEntity> _dictionary;
        protected int _type;

        protected readonly string[] _types =
        {
            HtmlHelper.Resource("Filter", "Equal", "равно"),
            HtmlHelper.Resource("Filter", "NotEqual", "не равно"),
            HtmlHelper.Resource("Filter", "ContainsAny", "содержит любое из"),
            HtmlHelper.Resource("Filter", "NotContainsAny", "не содержит любое из"),
            HtmlHelper.Resource("Filter", "ContainsAll", "содержит все из"),
            HtmlHelper.Resource("Filter", "ContainsNone", "не содержит все из"),
            HtmlHelper.Resource("Filter", "Defined", "задано"),
            HtmlHelper.Resource("Filter", "Undefined", "не задано")
        };

        public string Column { get => _parentField; set => _parentField = value; }
        public bool Active => _type > 0 && (_type > 6 || !string.IsNullOrEmpty(_value));
        public bool AutoQuery { get; set; }
        protected string ColumnId => _childProperty.Replace('.', '_');

        public UserRelationFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string service, string redirectUrl, string classes = "", bool autoQuery = false)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, service, redirectUrl, "Id", "Name", classes, autoQuery) { }

        public UserRelationFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string service, string redirectUrl, bool autoQuery)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, service, redirectUrl, "", autoQuery) { }

        public UserRelationFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string service, string redirectUrl, string valuefield, string displayfield, string classes = "", bool autoQuery = false)
            : base(classes)
        {
            _childProperty = childProperty;
            _parentField = parentField;
            _parentColumn = parentColumn;
            _caption = caption;
            _dictionary = dictionary;
            _userId = userid;
            _autoCompleteUrl = service;
            _selectUrl = redirectUrl;
            _valueField = valuefield;
            _displayField = displayfield;
            AutoQuery = autoQuery;
        }

        /// <summary>
        /// Extra condition on the child rows (e.g. "!IsSubstitute"), or null for none.
        /// </summary>
        protected virtual string ChildCondition => null;

        public virtual IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            if (_type < 1)
            {
                return list;
            }
            var child = ChildCondition == null ? _childProperty : $"{_childProperty}.Where({ChildCondition})";
            if (_type == 7)
            {
                return list.Where($"{child}.Any()");
            }
            if (_type == 8)
            {
                return list.Where($"!{child}.Any()");
            }
            var ids = RequestHelper.GetIdsFromString(_value);
            if (ids == null || ids.Length == 0)
            {
                return list;
            }
            var cond = _type switch
            {
                1 => $"=={ids.Length} && {child}.Count() == {ids.Length}",
                2 => $"<{ids.Length} || {child}.Count() > {ids.Length}",
                3 => ">0",
                4 => "==0",
                5 => $"=={ids.Length}",
                6 => $"<{ids.Length}",
                _ => null
            };
            if (cond == null)
            {
                return list;
            }
            var or = string.Join("||", ids.Select(id => $"{_parentField}=={(id > 0 ? id : _userId)}"));
            return list.Where($"{child}.Where({or}).Count() {cond}");
        }

        public virtual string Render()
        {
            var ids = RequestHelper.GetIdsFromString(_value) ?? new int[0];
            var dt = ids.Length > 0 ? DataBinder.EvalDataSource(_dictionary.Where(x => ids.Contains(x.Id)), _displayField, _valueField) : new DataTable();
            return FilterHelper.RenderAutocomplete(_caption, ColumnId, _type, dt, _types, _displayField, _valueField, false, "fttrelation",
                _autoCompleteUrl, _selectUrl, _type == 7 || _type == 8, _classes, "width=\"100%\"", true, ids.Contains(0), AutoQuery);
        }

        public virtual void Init(NameValueCollection req)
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

        public virtual string ToSQLString()
        {
            var tableName = Inflector.Singularize(_childProperty);
            if (_type == 7 || _type == 8)
            {
                return $"{(_type == 8 ? "NOT " : "")}EXISTS(SELECT NULL FROM {tableName} AS [ru0] WHERE [ru0].{_parentColumn} = [t0].[Id])";
            }
            var ids = RequestHelper.GetIdsFromString(_value);
            if (_type < 1 || ids == null || ids.Length == 0)
            {
                return string.Empty;
            }
            var count = $"(SELECT COUNT(0) FROM {tableName} AS [ru0] WHERE ru0.{_parentColumn} = [t0].[Id])";
            var cond = _type switch
            {
                1 => $"={ids.Length} AND {count} = {ids.Length}",
                2 => $"<{ids.Length} OR {count} > {ids.Length}",
                3 => ">0",
                4 => "=0",
                5 => $"={ids.Length}",
                _ => $"<{ids.Length}"
            };
            var or = string.Join(" OR ", ids.Select(id => $"{_parentField}={(id > 0 ? id : _userId)}"));
            return string.Format(CultureInfo.InvariantCulture, "(SELECT COUNT(0) FROM {0} WHERE ({1}) AND {3} = [t0].Id) {2}", tableName, or, cond, _parentColumn);
        }
    }
}
