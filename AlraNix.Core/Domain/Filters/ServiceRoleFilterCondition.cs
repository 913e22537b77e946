/*
 * Filters User queries by the roles users hold in one service, whose id is fixed at construction,
 * through ServiceUserSimplyViews rows. Init reads the type from "ftt" plus the column and the role
 * ids from "flt" plus the column. The column name is used unchanged in both keys. Filter applies
 * the type, and Render writes the HTML: a label, a type select, and a multi-select of every
 * dictionary row with the chosen ids marked. ToString writes the state back as query-string pairs,
 * and ToSQLString contributes no SQL.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlraNix.Domain.Filters
{
    public class ServiceRoleFilterCondition : BaseFilterCondition, IFilterCondition<User>
    {
        private string _column;

        public string Column
        {
            get => _column;
            set => _column = value;
        }

        private readonly string _caption;
        private string _value;
        private readonly int _serviceId;
        private readonly string _valueField;
        private readonly string _displayField;
        /// <summary>
        /// Supplies the option rows for the value list. Its value field is compared with the same
        /// parsed ids that Filter matches against RoleId.
        /// </summary>
        private readonly IQueryable _dictionary;
        /// <summary>
        /// Zero means no filter. Values 1 to 4 mean in, not in, defined and undefined, following
        /// the order of _types. A failed TryParse in Init sets it to 0.
        /// </summary>
        private int _type;

        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

        public ServiceRoleFilterCondition(string column, string caption, IQueryable dictionary, int serviceId)
            : this(column, caption, dictionary, "Id", "Name", serviceId)
        { }

        /// <summary>
        /// Position plus one is the option value that Render emits and that Filter switches on.
        /// </summary>
        private readonly string[] _types = new[]
        {
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
        };

        public ServiceRoleFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield, int serviceId)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            _serviceId = serviceId;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        public IQueryable<User> Filter(IQueryable<User> list)
        {
            // Type 3 keeps users holding any role in the service. Type 4 keeps users holding none.
            // Both ignore the selected roles.
            if (_type == 3) { return list.Where(r => r.ServiceUserSimplyViews.Any(su => su.ServiceId == _serviceId)); }
            if (_type == 4) { return list.Where(r => !r.ServiceUserSimplyViews.Any(su => su.ServiceId == _serviceId)); }
            // Types 3 and 4 returned earlier, so they work even when no values are selected.
            if (_type < 1 || string.IsNullOrEmpty(_value)) { return list; }

            var ids = RequestHelper.GetIdsFromString(_value);
            // With null or empty ids the list is returned unfiltered.
            if (ids != null && ids.Length != 0)
            {
                if (_type == 1)
                {
                    // Type 1 keeps users holding any listed role in this service.
                    return list.Where(r => r.ServiceUserSimplyViews.Any(su => su.ServiceId == _serviceId && ids.Contains(su.RoleId)));
                }

                // This keeps users holding no listed role in the service, including users with no
                // role there at all.
                return list.Where(r => !r.ServiceUserSimplyViews.Any(su => su.ServiceId == _serviceId && ids.Contains(su.RoleId)));
            }

            return list;
        }

        public string Render()
        {
            var sb = new StringBuilder();
            sb.Append(@"<div class=""filterfield""><table width=""100%""><tr><td class=""tdlabel""><label>").Append(_caption).Append("</label></td>");
            // The empty option has value 0, so choosing it makes Init set type 0 and Active false.
            sb.Append(@"<td class=""tdcondition"">").Append($@"<select class=""form-control flttype fttselect"" id=""ftt{_column}"" name=""ftt{_column}"">" + "<option value=\"0\" />");
            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append($@"<option value=""{i + 1}"" {(_type == i + 1 ? " selected" : "")}>{_types[i]}</option>");
            }

            sb.Append("</select></td>");

            // Used only to mark options as selected. Null ids leave every option unselected.
            var ids = RequestHelper.GetIdsFromString(_value);
            var dt = _dictionary.EvalDataSource(_displayField, _valueField);

            // Placeholder {2} hides the value list for types 3 and 4, because Filter ignores the
            // values for them. The title uses the caption with tags removed.
            sb.AppendFormat(CultureInfo.InvariantCulture, @"<td class=""tdvalue""><div {2}>" +
                                     @"<select id=""flt{0}"" name=""flt{0}"" multiple=""multiple"" title=""{1}"" class=""fltselect multipleselect"">", _column, _caption.RemoveTags(), (_type == 3 || _type == 4 ? @"class=""hidden""" : ""));
            foreach (DataRow row in dt.Rows)
            {
                // Each row's value is converted to an int to compare with ids, so the value field
                // must hold integers.
                sb.Append($@"<option value=""{Convert.ToString(row[_valueField], CultureInfo.InvariantCulture)}"" {(ids != null && ids.Contains(Convert.ToInt32(row[_valueField], CultureInfo.InvariantCulture)) ? @"selected=""true""" : "")}>{Convert.ToString(row[_displayField], CultureInfo.InvariantCulture)}</option>");
            }

            sb.Append(@"</select></div></td></tr></table></div>");
            return sb.ToString();
        }

        public void Init(NameValueCollection req)
        {
            _value = req["flt" + _column];
            // The encoded value is what Filter parses and ToString echoes.
            _value = _value != null ?
                System.Web.HttpUtility.HtmlEncode(_value) :
                _value;

            // If the type key is missing or empty, the earlier type is kept.
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out _type);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }

            // For example, column "Role" with type 1 and ids "2,5" gives "fttRole=1&fltRole=2,5".
            return $"ftt{_column}={_type}&flt{_column}={_value}";
        }

        public string ToSQLString()
        {
            // Always empty, so SQL-based filtering gets no condition from this filter.
            return string.Empty;
        }
    }
}
