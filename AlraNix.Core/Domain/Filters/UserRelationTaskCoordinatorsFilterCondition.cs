/*
 * Filters tasks by the users on their coordination lists, as a LINQ predicate over
 * IQueryable<Task> or as a SQL fragment correlated to a task row aliased [t0], and renders the
 * matching autocomplete widget. Init fills _type and _value from the "ftt" and "flt" request keys
 * suffixed with _childProperty, so it has to run before Filter, Render, ToString or ToSQLString.
 * In both Filter and ToSQLString, id 0 in the value list is replaced by _userId. Types 7 and 8
 * test only whether a coordination list is present and ignore the ids.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters
{
    public class UserRelationTaskCoordinatorsFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        private readonly string _autoCompleteUrl;
        private readonly string _caption;
        private readonly IQueryable<User> _dictionary;
        private readonly string _selectUrl;
        private readonly string _displayField;
        private readonly string _valueField;
        private readonly string _childProperty;
        /// <summary>
        /// Not readonly because the Column setter replaces it; ToSQLString writes it as the column
        /// name compared with each id.
        /// </summary>
        private string _parentField;
        private readonly string _parentColumn;
        private readonly int _userId;
        /// <summary>
        /// Type code from 1 to 8; 0 or less means the condition does nothing.
        /// </summary>
        private int _type;
        private string _value;

        public string Column
        {
            get { return _parentField; }
            set { _parentField = value; }
        }

        public bool Active
        {
            // Both parts are required, so types 7 and 8 with an empty value report inactive even
            // though Filter applies them.
            get { return _type > 0 && !string.IsNullOrEmpty(_value); }
        }

        /// <summary>
        /// Chains through the overloads with "Id" as value field and "Name" as display field.
        /// </summary>
        public UserRelationTaskCoordinatorsFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string classes)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, "Id", "Name", classes)
        {
        }

        public UserRelationTaskCoordinatorsFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, "Id", "Name")
        {
        }

        public UserRelationTaskCoordinatorsFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield)
            : this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, valuefield, displayfield, "")
        {
        }

        /// <summary>
        /// Labels are listed in the order of the type codes 1 to 8 that Filter and ToSQLString
        /// branch on; entry 7 is Defined and entry 8 is Undefined, matching the HasValue tests.
        /// </summary>
        private readonly string[] _types =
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

        public UserRelationTaskCoordinatorsFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield, string classes)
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

        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            if (_type < 1)
            {
                return list;
            }

            if (_type == 7)
                return list.Where(p => p.ActiveCoordinationListId.HasValue == true);
            if (_type == 8)
                return list.Where(p => p.ActiveCoordinationListId.HasValue == false);

            // Applied before any id is compared, so types 1 to 6 only ever return tasks with at
            // least one lifetime that carries a coordination list.
            list = list.Where(x => x.TaskLifetimes.Any(l => l.CoordinationListId.HasValue));
            var roles = _value.GetIdsFromString();
            if (roles == null || roles.Length == 0) return list;
            var userIds = roles.ToList();
            // For the value "0,5,5" with _userId 9, userIds becomes [5,5,9], and Distinct below
            // reduces it to [5,9]; with _userId 5 it ends as [5].
            if (roles.Contains(0))
            {
                userIds = roles.Where(x => x != 0).ToList();
                userIds.Add(_userId);
            }
            userIds = userIds.Distinct().ToList();

            switch (_type)
            {
                case 1:
                    // Set equality on one lifetime's list: for userIds [3,5], coordinators {3,5}
                    // pass, while {3,5,7} fail the total-count test.
                    return list.Where(x => x.TaskLifetimes.Any(cl => cl.CoordinationList.Coordinators.Count(c => userIds.Contains(c.UserId)) == userIds.Count && cl.CoordinationList.Coordinators.Count() == userIds.Count));
                case 2:
                    // Passes if any lifetime's list misses one of the ids or has coordinators
                    // beyond them; for [3,5], both {3} and {3,5,7} pass.
                    return list.Where(x => x.TaskLifetimes.Any(cl => cl.CoordinationList.Coordinators.Count(c => userIds.Contains(c.UserId)) < userIds.Count || cl.CoordinationList.Coordinators.Count() > userIds.Count));
                case 3:
                    return list.Where(x => x.TaskLifetimes.Any(cl => cl.CoordinationList.Coordinators.Any(c => userIds.Contains(c.UserId))));
                case 4:
                    // Any lifetime whose list has no coordinator among userIds; an empty
                    // coordinator list also passes, because All is true on no elements.
                    return list.Where(x => x.TaskLifetimes.Any(cl => cl.CoordinationListId.HasValue && cl.CoordinationList.Coordinators.All(c => !userIds.Contains(c.UserId))));
                case 5:
                    // Contains all the ids, and extra coordinators are allowed: for [3,5], {3,5,7}
                    // passes.
                    return list.Where(x => x.TaskLifetimes.Any(cl => cl.CoordinationList.Coordinators.Count(c => userIds.Contains(c.UserId)) == userIds.Count));
                case 6:
                    // Passes if at least one id is missing from some lifetime's list.
                    return list.Where(x => x.TaskLifetimes.Any(cl => cl.CoordinationList.Coordinators.Count(c => userIds.Contains(c.UserId)) < userIds.Count));
            }
            return list;
        }

        public string Render()
        {
            // Looks up only the selected users so the widget can show their names; the final
            // argument flags whether the current-user id 0 was chosen.
            var ids = _value.GetIdsFromString();
            var valueSource = ids.Length > 0
                                  ? _dictionary.Where(x => ids.Contains(x.Id)).EvalDataSource(_displayField, _valueField)
                                  : new DataTable();
            return FilterHelper.RenderAutocomplete(_caption, _childProperty, _type, valueSource, _types, _displayField,
                                                   _valueField, false, "fttrelation", this._autoCompleteUrl, this._selectUrl, _type == 8 || _type == 7, _classes,
                                                   "width=\"100%\"", true, ids.Contains(0));
        }

        public void Init(System.Collections.Specialized.NameValueCollection req)
        {
            _value = req["flt" + _childProperty];
            // The value is HTML-encoded before it is stored, and ToString emits it in that encoded
            // form.
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;
            if (!string.IsNullOrEmpty(req["ftt" + _childProperty]))
            {
                // If the text does not parse, TryParse leaves _type at 0, so the condition is
                // inactive.
                int.TryParse(req["ftt" + _childProperty], out _type);
            }
            else
                _value = null;
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            // Produces the same ftt/flt keys that Init reads.
            return _type <= 0 ? string.Empty : string.Format("ftt{0}={1}&flt{0}={2}", _childProperty, _type, _value);
        }

        public string ToSQLString()
        {
            // The table name is the singular form of _childProperty, and _parentColumn is its
            // column that links back to the task id.
            var tableName = _childProperty.Singularize();
            if (_type < 1)
            {
                return string.Empty;
            }
            if (_type == 7)
                return $"EXISTS(SELECT NULL FROM {tableName} AS [ru0] WHERE [ru0].{_parentColumn} = [t0].[Id])";
            if (_type == 8)
                return $"NOT EXISTS(SELECT NULL FROM {tableName} AS [ru0] WHERE [ru0].{_parentColumn} = [t0].[Id])";
            // Condition is the comparison appended after the count of matching rows, plus the
            // total-count subquery for types 1 and 2.
            var condition = "";
            var ids = _value.GetIdsFromString();
            if (ids != null && ids.Length > 0)
            {
                var orItems = new System.Text.StringBuilder();
                switch (_type)
                {
                    case 1:
                        // For ids [3,5] this yields "(SELECT COUNT(0) FROM T WHERE (F=3 OR F=5)
                        // AND C = [t0].Id) =2 AND (SELECT COUNT(0) FROM T AS [ru0] WHERE ru0.C =
                        // [t0].[Id]) = 2".
                        condition = string.Format(CultureInfo.InvariantCulture, "={0} AND (SELECT COUNT(0) FROM {1} AS [ru0] WHERE ru0.{2} = [t0].[Id]) = {0}", ids.Length, tableName, _parentColumn);
                        break;
                    case 2:
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0} OR (SELECT COUNT(0) FROM {1} AS [ru0] WHERE ru0.{2} = [t0].[Id]) > {0}", ids.Length, tableName, _parentColumn);
                        break;
                    case 3:
                        condition = ">0";
                        break;
                    case 4:
                        condition = "=0";
                        break;
                    case 5:
                        condition = string.Format(CultureInfo.InvariantCulture, "={0}", ids.Length);
                        break;
                    case 6:
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0}", ids.Length);
                        break;
                }

                // Ids are not made distinct here, so ids.Length counts repeats, and each 0 is
                // written as _userId.
                foreach (var id in ids)
                {
                    if (orItems.Length > 0) orItems.Append(" OR ");
                    orItems.Append(_parentField).Append("=").Append(id > 0 ? id : _userId);
                }
                return string.Format(CultureInfo.InvariantCulture, "(SELECT COUNT(0) FROM {0} WHERE ({1}) AND {3} = [t0].Id) {2}", tableName, orItems, condition, _parentColumn);
            }
            return string.Empty;
        }
    }
}
