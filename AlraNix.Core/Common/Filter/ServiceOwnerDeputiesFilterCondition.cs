/*
 * Filters parent entities by counting the child rows in a collection that are flagged IsSubstitute
 * and point to chosen users, in both Dynamic LINQ and SQL, and renders the matching form controls.
 * Init reads the type and id list from the fixed request keys fttService_ServiceOwnersDeputies and
 * fltService_ServiceOwnersDeputies, which Render and ToString also write. Filter and ToSQLString
 * share one scheme: count the substitute child rows whose _parentField equals any selected id,
 * then compare that count with the number of ids. An id of 0 or less stands for the current user
 * and is replaced by _userId.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using AlraNix.Web.Toolkit;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Web;
using System.Text;
using System.Globalization;
using AlraNix.Common.Helpers;
using AlraNix.Common.Domain;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Фильтр по множественному полю типа Int
    /// </summary>
    public class ServiceOwnerDeputiesFilterCondition<TEntity, SubEntity>
        : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
        where SubEntity : class, IEntity, new()
    {
        private readonly string _caption;
        private string _value;   // содержит идентификаторы элементов, разделенные запятыми
        private readonly string _childProperty;
        /// <summary>
        /// Child field compared with the selected user ids; the Column property reads and writes
        /// it.
        /// </summary>
        private string _parentField;
        /// <summary>
        /// Read only by ToSQLString, where it is the child column that links a child row to the
        /// parent's [t0].[Id].
        /// </summary>
        private readonly string _parentColumn; // наименование колонки для поддержки related с некоторыми Select-ами
        private readonly string _autoCompleteUrl;
        private readonly string _selectUrl;
        private readonly int _userId;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly IQueryable<SubEntity> _dictionary;
        /// <summary>
        /// 0 or less disables filtering; 1 to 8 select the labels of _types in order, one-based.
        /// </summary>
        private int _type;
        private readonly string[] _types = new string[] { 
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
        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);
        public bool AutoQuery { get; set; }

        public ServiceOwnerDeputiesFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string acurl, string selurl, string classes)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, "Id", "Name", classes) { }

        public ServiceOwnerDeputiesFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string acurl, string selurl)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, "Id", "Name") { }

        public ServiceOwnerDeputiesFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, valuefield, displayfield, "") { }

        public ServiceOwnerDeputiesFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield, string classes)
            : base(classes)
        {
            _caption = caption;
            _childProperty = childProperty;
            _parentField = parentField;
            _dictionary = dictionary;
            _userId = userid;
            _autoCompleteUrl = acurl;
            _selectUrl = selurl;
            _valueField = valuefield;
            _displayField = displayfield;
            _parentColumn = parentColumn;
        }

        /// <summary>
        /// Types 7 and 8 test only whether any substitute child exists and ignore the ids. The
        /// other types produce child.Where(match).Count() followed by a type-specific tail. With no
        /// ids, the list is returned unchanged.
        /// </summary>
        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            if (_type < 1)
            {
                return list;
            }
            if (_type == 7)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}.Where(IsSubstitute).Count() > 0", _childProperty));
            }
            if (_type == 8)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}.Where(IsSubstitute).Count() == 0", _childProperty));
            }

            string condition = string.Empty;
            int[] selectedIds = RequestHelper.GetIdsFromString(_value);
            if (selectedIds is not null && selectedIds.Length != 0)
            {
                StringBuilder options = new();
                // Example: child Deputies, field UserId, ids 5,0, current user 42, so n = 2, and
                // the match is "(UserId==5||UserId==42)&& IsSubstitute". Type 3 appends ">0", type
                // 4 "==0", type 5 "==2" and type 6 "<2". Type 1 also requires the total substitute
                // count to equal 2, giving "...Count() ==2 && Deputies.Where(IsSubstitute).Count()
                // == 2". Type 2 passes when fewer than 2 rows match or more than 2 substitutes
                // exist.
                switch (_type)
                {
                    case 1:
                        condition = string.Format(CultureInfo.InvariantCulture, "=={0} && {1}.Where(IsSubstitute).Count() == {0}", selectedIds.Length, _childProperty);
                        break;
                    case 2:
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0} || {1}.Where(IsSubstitute).Count() > {0}", selectedIds.Length, _childProperty);
                        break;
                    case 3:
                        condition = ">0";
                        break;
                    case 4:
                        condition = "==0";
                        break;
                    case 5:
                        condition = string.Format(CultureInfo.InvariantCulture, "=={0}", selectedIds.Length);
                        break;
                    case 6:
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0}", selectedIds.Length);
                        break;
                }
                // The count target is the number of ids, so a repeated id, or 0 together with the
                // current user's own id, raises the target while matching the same child rows.
                foreach (int id in selectedIds)
                {
                    if (options.Length > 0)
                    {
                        options.Append("||");
                    }
                    options.Append(_parentField).Append("==").Append(id > 0 ? id : _userId);
                }
                if (options.Length > 0)
                {
                    options.Insert(0, "(").Append(")&& IsSubstitute");
                }
                else
                {
                    options.Append("IsSubstitute");
                }
                string query = string.Format(CultureInfo.InvariantCulture, "{0}.Where({1}).Count() {2}", _childProperty, options, condition);
                return list.Where(query);
            }
            return list;
        }

        /// <summary>
        /// Loads only the dictionary rows for already-selected ids, all marked selected, after a
        /// fixed option 0 for the current user. The select carries acurl and selurl attributes,
        /// plus an autoQuery flag when AutoQuery is set. Display names are HTML-encoded, and the
        /// value list is hidden for types 7 and 8.
        /// </summary>
        public string Render()
        {
            var selectedids = RequestHelper.GetIdsFromString(_value);
            DataTable dt = selectedids.Length > 0
                ? DataBinder.EvalDataSource(_dictionary.Where(x => selectedids.Contains(x.Id)), _displayField, _valueField)
                : new DataTable();
            var sb = new StringBuilder();
            // The label links to a help page whose path comes from a resource; the page's
            // openDialog script opens it.
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes).Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).AppendFormat("&nbsp;<a class=\"small\" href=\"{0}\" onclick=\"openDialog('{0}'); return false;\">[?]</a></label></td>", HtmlHelper.Resource("Filter", "RelatedFilterHelp", "help/related_filter.htm"));
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "<td class=\"tdcondition\"><select class=\"form-control flttype fttrelation\" id=\"fttService_ServiceOwnersDeputies\" name=\"fttService_ServiceOwnersDeputies\"><option value=\"0\" />",
                _childProperty));
            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                    i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }
            sb.Append("</select></td>");

            var display = _type == 8 || _type == 7 ? "class=\"hidden\"" : "";
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "<td class=\"tdvalue\"><div {4}><select id=\"fltService_ServiceOwnersDeputies\" name=\"fltService_ServiceOwnersDeputies\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\" acurl=\"{2}\" selurl=\"{3}\" {5}>",
                _childProperty, _caption, _autoCompleteUrl, _selectUrl, display, AutoQuery ? "autoQuery=\"True\"" : "");
            // Для пользователей первой опцией выставляем <Текущий пользователь>, чтобы была возможность посмотреть записи, созданные текущим пользователем
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "<option value=\"0\" {0}>{1}</option>",
                (selectedids.Contains(0) ? " selected=\"selected\"" : ""), HtmlHelper.Resource("Filter", "CurrentUser", "Текущий пользователь"));
            foreach (DataRow r in dt.Rows)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                    Convert.ToString(r[_valueField], CultureInfo.InvariantCulture),
                    System.Net.WebUtility.HtmlEncode(Convert.ToString(r[_displayField], CultureInfo.InvariantCulture)),
                    "selected=\"true\""));
            }
            sb.Append("</select></div></td></tr></table></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Works on fixed keys: the id string is HTML-encoded, a missing or empty type clears the
        /// ids but leaves _type as it was, and a non-numeric type becomes 0.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            _value = req["fltService_ServiceOwnersDeputies"];
            _value = _value is not null ? HttpUtility.HtmlEncode(_value) : _value;
            string type = req["fttService_ServiceOwnersDeputies"];
            if (!string.IsNullOrEmpty(type))
            {
                int.TryParse(type, out _type);
            }
            else
            {
                _value = null;
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Serialises to the same fixed keys that Init reads, writing the type and the stored id
        /// string as they are.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }
            return string.Format("fttService_ServiceOwnersDeputies={1}&fltService_ServiceOwnersDeputies={2}", _childProperty, _type, _value);
        }

        /// <summary>
        /// Builds the SQL counterpart against parent alias [t0], with the singularised child
        /// property as table name T. Types 7 and 8 become EXISTS / NOT EXISTS over substitute rows
        /// linked through _parentColumn. Example: field UserId, parent column ServiceId, ids 5,0,
        /// user 42, type 5 gives "(SELECT COUNT(0) FROM T WHERE (UserId=5 OR UserId=42) AND
        /// IsSubstitute = 1 AND ServiceId = [t0].Id) =2".
        /// </summary>
        public string ToSQLString()
        {
            string tableName = Inflector.Singularize(_childProperty);
            if (_type < 1)
            {
                return string.Empty;
            }
            if (_type == 7)
            {
                return string.Format("EXISTS(SELECT NULL FROM {0} AS [ru0] WHERE [ru0].{1} = [t0].[Id] AND [ru0].IsSubstitute = 1)", tableName, _parentColumn);
            }
            if (_type == 8)
            {
                return string.Format("NOT EXISTS(SELECT NULL FROM {0} AS [ru0] WHERE [ru0].{1} = [t0].[Id] AND [ru0].IsSubstitute = 1)", tableName, _parentColumn);
            }

            string condition = "";
            int[] selectedIds = RequestHelper.GetIdsFromString(_value);
            if (selectedIds is not null && selectedIds.Length != 0)
            {
                StringBuilder options = new();
                switch (_type)
                {
                    case 1:
                        // Type 1 adds a second correlated count of all substitute rows, aliased
                        // [ru0], which must also equal the number of ids. Type 2 passes when fewer
                        // rows match or more substitutes exist.
                        condition = string.Format(CultureInfo.InvariantCulture, "={0} AND (SELECT COUNT(0) FROM {1} AS [ru0] WHERE ru0.{2} = [t0].[Id] AND ru0.IsSubstitute = 1) = {0}", selectedIds.Length, tableName, _parentColumn);
                        break;
                    case 2:
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0} OR (SELECT COUNT(0) FROM {1} AS [ru0] WHERE ru0.{2} = [t0].[Id] AND ru0.IsSubstitute = 1) > {0}", selectedIds.Length, tableName, _parentColumn);
                        break;
                    case 3:
                        condition = ">0";
                        break;
                    case 4:
                        condition = "=0";
                        break;
                    case 5:
                        condition = string.Format(CultureInfo.InvariantCulture, "={0}", selectedIds.Length);
                        break;
                    case 6:
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0}", selectedIds.Length);
                        break;
                }
                foreach (int id in selectedIds)
                {
                    if (options.Length > 0)
                    {
                        options.Append(" OR ");
                    }
                    options.Append(_parentField).Append("=").Append(id > 0 ? id : _userId);
                }
                // The placeholders are out of order: {3} is the linking column, and {2} is the
                // comparison tail appended after the closing parenthesis of the count.
                return string.Format(CultureInfo.InvariantCulture, "(SELECT COUNT(0) FROM {0} WHERE ({1}) AND IsSubstitute = 1 AND {3} = [t0].Id) {2}", tableName, options, condition, _parentColumn);
            }
            return string.Empty;
        }
    }
}
