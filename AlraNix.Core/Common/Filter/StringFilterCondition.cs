/*
 * Builds one text-column filter for a list page from form or query values: Init reads the chosen
 * condition code and the typed text, and Filter, Render, ToString and ToSQLString then all work
 * from that same state. Condition codes run from 1 to 8 in the order of the captions in _types,
 * and 0 means no condition. Filter narrows an IQueryable through Dynamic LINQ, Render writes the
 * matching HTML controls, ToString gives the query-string pair that restores the filter, and
 * ToSQLString gives an equivalent T-SQL predicate on the [t0] alias.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Text;
using AlraNix.Helpers;
using System.Linq.Dynamic.Core;

namespace AlraNix.Common.Filter
{
	public class StringFilterCondition<TEntity>: BaseFilterCondition, IFilterCondition<TEntity>, IFilterCondition
		where TEntity : class, new()
	{
		private string _column;
		private readonly string _caption;
		private string _value;
		private int _type;

		public string Column
		{
			get { return _column; }
			set { _column = value; }
		}

		public bool Active {
			// Requires both a chosen condition and non-empty text, so codes 7 and 8 with an empty
			// box do not count as active.
			get { return _type > 0 && !string.IsNullOrEmpty (_value); }
		}

		private readonly string[] _types = {
			ResourceHelper.GeneralResource("Filter", "Contains", "содержит"), 
			ResourceHelper.GeneralResource("Filter", "NotContains", "не содержит"),
			ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
			ResourceHelper.GeneralResource("Filter", "NotEqual", "не равно"),
			ResourceHelper.GeneralResource("Filter", "StartsWith", "начинается с"),
			ResourceHelper.GeneralResource("Filter", "EndsWith", "заканчивается на"),
			ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
			ResourceHelper.GeneralResource("Filter", "Undefined", "не задано"),
		};

		public StringFilterCondition(string column, string caption)
		{
			_column = column;
			_caption = caption;
		}
		
		public void Init(NameValueCollection req)
		{
			// Request keys are the column name with an "flt" prefix for the text and an "ftt"
			// prefix for the condition code.
			_value = req[("flt" + _column)];

			if (!string.IsNullOrEmpty(req[("ftt" + _column)]))
			{
				// A code that does not parse leaves _type at 0, which turns the filter off.
				int.TryParse(req[("ftt" + _column)], out _type);
			}
		}

		public string GroupName { get; set; }
		public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
		{
			// Codes 7 and 8 test only whether the column has text, so they run even when no value
			// was typed.
			if (_type == 7)
				return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.Length > 0", _column));

			if (_type == 8)
				return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} == null || {0}.Length == 0", _column));

			if (string.IsNullOrEmpty(_value))
				return list;

			// Overwrites the stored value, so a later Render or ToString shows the trimmed,
			// lower-cased text.
			_value = _value.Trim().ToLower();

			switch (_type)
			{
				case 1:
					// The value is bound as parameter @0, and the column is lower-cased too, so
					// the match ignores case.
					return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.ToLower().Contains(@0)", _column), _value);
				case 2:
					return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "!{0}.ToLower().Contains(@0)", _column), _value);
				case 3:
					return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.ToLower() == @0", _column), _value);
				case 4:
					return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.ToLower() != @0", _column), _value);
				case 5:
					return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.ToLower().StartsWith(@0)", _column), _value);
				case 6:
					return list.Where(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.ToLower().EndsWith(@0)", _column), _value);
				default:
					return list;
			}
		}

		public string Render()
		{
			var result = new StringBuilder();
			result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<div class=\"filterfield\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}</label></td>", _column, _caption));
			result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
			for (var i = 0; i < _types.Length; i++)
            {
				// Options are numbered i + 1 so they line up with the codes; the current code is
				// marked selected.
				result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
			}
			result.Append("</select></td>");
            // The text box gets the class hidden for codes 7 and 8, which take no value.
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {2}\" id=\"flt{0}\" name=\"flt{0}\" value=\"{1}\"/></td></tr></table></div>", _column, HttpUtility.HtmlEncode(_value), _type == 7 || _type == 8 ? "hidden" : ""));
			return result.ToString();
		}

		public override string ToString()
		{
			if (_type <= 0)
				return String.Empty;

			// For column Name, code 3 and value abc this gives "fttName=3&fltName=abc", the same
			// keys Init reads.
			return string.Format("ftt{0}={1}&flt{0}={2}", _column, _type, HttpUtility.HtmlEncode(_value));
		}

		public string ToSQLString()
		{
			if (_type == 7)
				return string.Format("LEN([t0].{0}) > 0", _column);

			if (_type == 8)
				return string.Format("([t0].{0} IS NULL OR LEN([t0].{0}) = 0)", _column);

			if (string.IsNullOrEmpty(_value))
				return string.Empty;

			// Single quotes are doubled for the SQL literal: O'Brien becomes O''Brien, so code 1
			// gives [t0].Name LIKE '%O''Brien%'.
			var value = _value.Replace("'", "''");

			switch (_type)
			{
				case 1:
					return string.Format("[t0].{0} LIKE '%{1}%'", _column, value);
				case 2:
					return string.Format("[t0].{0} NOT LIKE '%{1}%'", _column, value);
				case 3:
					return string.Format("[t0].{0} = '{1}'", _column, value);
				case 4:
					return string.Format("[t0].{0} <> '{1}'", _column, value);
				case 5:
					return string.Format("[t0].{0} LIKE '{1}%'", _column, value);
				case 6:
					return string.Format("[t0].{0} LIKE '%{1}'", _column, value);
				default:
					return string.Empty;

			}
		}
	}
}
