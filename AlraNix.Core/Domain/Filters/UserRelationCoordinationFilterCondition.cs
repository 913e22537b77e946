/*
 * Filters tasks by coordinators who have not yet coordinated them, using a multi-select of user
 * ids read from the request, and renders that selection control. Init reads the "fltc" and "fttc"
 * parameters keyed by the child property name. Filter turns the ids into a Dynamic LINQ predicate
 * over the child collection. Render looks the ids up in the user dictionary to rebuild the
 * selected options. The id 0 stands for the current user and is replaced, when filtering, by the
 * user id given to the constructor.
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
using System.Linq.Dynamic.Core;
using System.Text;
using System.Web;

namespace AlraNix.Domain.Filters
{
	public class UserRelationCoordinationFilterCondition : BaseFilterCondition, IFilterCondition<Models.Task>
	{
		private readonly string _caption;
		private string _value;
		private readonly string _childProperty;
		private string _parentField;
		private string _parentColumn;

		private readonly string _autoCompleteUrl;
		private readonly string _selectUrl;
		private readonly int _userId;

		private readonly string _valueField;
		private readonly string _displayField;

		private readonly IQueryable<User> _dictionary;
		private int _type;

		/// <summary>
		/// Column maps to the parent field that Filter compares ids against, not to the child
		/// property used in the request keys.
		/// </summary>
		public string Column
		{
			get { return _parentField; }
			set { _parentField = value; }
		}

		public bool Active
		{
			get { return _type > 0 && !string.IsNullOrEmpty(_value); }
		}

		/// <summary>
		/// Uses Id and Name as the value and display fields of the user dictionary.
		/// </summary>
		public UserRelationCoordinationFilterCondition(
			string childProperty,
			string parentField,
			string parentColumn,
			string caption,
			IQueryable<User> dictionary,
			int userid,
			string acurl,
			string selurl
			)
			: this(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, "Id", "Name")
		{
		}

		public UserRelationCoordinationFilterCondition(
			string childProperty,
			string parentField,
			string parentColumn,
			string caption,
			IQueryable<User> dictionary,
			int userid,
			string acurl,
			string selurl,
			string valuefield,
			string displayfield)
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
		/// Only type 1 exists; Filter returns the list unchanged for any other type.
		/// </summary>
		private readonly string[] _types =
		{
			ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
		};

		public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list)
		{
			if (_type < 1)
			{
				return list;
			}
			// Nothing is filtered when the value yields no ids.
			var val = RequestHelper.GetIdsFromString(_value);
			if (val != null && val.Length > 0)
			{
				var ids = new StringBuilder();
				string condition;

				if (_type == 1)
				{
					condition = ">0";
				}
				else
				{
					return list;
				}

				foreach (int id in val)
				{
					// Separates terms with "||" after the first one, so a task matches if any
					// chosen coordinator qualifies.
					if (ids.Length > 1)
					{
						ids.Append("||");
					}

					// Id 0 is the current-user option, so it is replaced by _userId; with parent
					// field UserId, ids 0 and 5, and user 12, this gives (UserId==12 &&
					// !IsCoordinated)||(UserId==5 && !IsCoordinated).
					ids.Append("(").Append(_parentField).Append("==").Append(id > 0 ? id : _userId);
					ids.Append(" && !IsCoordinated)");
				}
				// With child property Coordinators this reads Coordinators.Where(...).Count() >0,
				// which System.Linq.Dynamic.Core parses into the query.
				var filter = string.Format(CultureInfo.InvariantCulture, "{0}.Where({1}).Count() {2}", _childProperty, ids, condition);
				// Tasks are first limited to those whose active coordination list still has an
				// uncoordinated coordinator, and then the dynamic predicate is applied.
				return list.Where(t => t.ActiveCoordinationList.Coordinators.Any(tc => !tc.IsCoordinated)).Where(filter);
			}
			return list;
		}

		public string Render()
		{
			var ids = RequestHelper.GetIdsFromString(_value);
			// Only the users whose ids were chosen are loaded, to show their names as preselected
			// options; with no ids the table is empty.
			var dt = ids.Length > 0 ? _dictionary.Where(x => ids.Contains(x.Id)).EvalDataSource(_displayField, _valueField) : new DataTable();
			var sb = new StringBuilder();
			sb.Append("<div class=\"filterfield\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label>")
				.Append(_caption).Append("&nbsp;<a class=\"small\" href=\"#\"onmouseover=\"$('#coordinationviewhint').show();\" onmouseout=\"$('#coordinationviewhint').hide();\" onclick=\"return false;\">[?]</a>")
				.Append("</label>");
			// Hint popup, starting hidden, that the mouseover and mouseout handlers on the [?]
			// link show and hide.
			sb.Append("<div class=\"popupwrapper indent20 hidden\" id=\"coordinationviewhint\">")
				.Append("<div class=\"popup\">")
				.Append("<div class=\"details\">");
			sb.Append("<span>").Append(ResourceHelper.GeneralResource("Filter.CoordinationFilterHint")).Append("</span>");
			sb.Append("</div></div></div>");
			sb.Append("</td>");
			sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttrelation\" id=\"fttc{0}\" name=\"fttc{0}\"><option value=\"0\" />", _childProperty));
			for (var i = 0; i < _types.Length; i++)
			{
				sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
			}
			sb.Append("</select></td>");
			var hidden = _type == 8 || _type == 7 ? "class=\"hidden\"" : "";
			sb.AppendFormat(
				CultureInfo.InvariantCulture,
				"<td class=\"tdvalue\"><div {4}><select id=\"fltc{0}\" name=\"fltc{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\" acurl=\"{2}\" selurl=\"{3}\">",
				_childProperty, FormatHelper.RemoveTags(_caption), _autoCompleteUrl, _selectUrl, hidden);
			// The current-user option always comes first with value 0, matching the substitution
			// in Filter.
			sb.AppendFormat(CultureInfo.InvariantCulture, "<option value=\"0\" {0}>{1}</option>", ids.Contains(0) ? " selected=\"selected\"" : "", ResourceHelper.GeneralResource("Filter", "CurrentUser", "Текущий пользователь"));
			foreach (DataRow row in dt.Rows)
			{
				// Every looked-up user is rendered as selected, with the display text
				// HTML-encoded.
				sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", Convert.ToString(row[_valueField], CultureInfo.InvariantCulture),
				System.Net.WebUtility.HtmlEncode(Convert.ToString(row[_displayField], CultureInfo.InvariantCulture)), "selected=\"true\""));
			}
			sb.Append("</select></div></td></tr></table></div>");
			return sb.ToString();
		}

		public void Init(NameValueCollection req)
		{
			_value = req["fltc" + _childProperty];
			_value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
			// Without a type parameter the value is discarded, so Active becomes false; a
			// non-numeric type sets _type to 0.
			if (!string.IsNullOrEmpty(req["fttc" + _childProperty]))
			{
				int.TryParse(req["fttc" + _childProperty], out _type);
				return;
			}
			_value = null;
		}

		public string GroupName
		{
			get;
			set;
		}

		/// <summary>
		/// Возвращает строку URL с параметрами
		/// </summary>
		public override string ToString()
		{
			if (_type <= 0)
			{
				return string.Empty;
			}

			// The value is written back in its stored, HTML-encoded form, without URL encoding.
			return string.Format("fttc{0}={1}&fltc{0}={2}", _childProperty, _type, _value);
		}

		/// <summary>
		/// Возвращает строку SQL
		/// </summary>
		public string ToSQLString()
		{
			// No SQL is produced; filtering happens only in Filter.
			return string.Empty;
		}
	}
}
