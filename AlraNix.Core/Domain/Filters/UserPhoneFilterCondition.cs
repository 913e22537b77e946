/*
 * Filters users by their phone numbers using a condition type and a value read from request
 * parameters, and renders the matching HTML filter control. Init takes the value from "flt" plus
 * the column name and the type from "ftt" plus the column name. Filter, Render and ToString all
 * read that shared state, so Init must run before them. The optional flag narrows matching to
 * phones marked main (true) or mobile (false); with no flag, every phone of the user is
 * considered. Type numbers 1 to 8 follow the order of the captions in the condition list.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;

namespace AlraNix.Domain.Filters
{
	public class UserPhoneFilterCondition : BaseFilterCondition, IFilterCondition<User>
	{
		private string _column;
		private readonly string _caption;
		private string _value;
		/// <summary>
		/// Condition type: 0 means none, 1 to 6 compare text, and 7 and 8 test whether a phone
		/// exists.
		/// </summary>
		private int _type;
		/// <summary>
		/// Null searches all phones, true searches only phones whose IsMain is true, and false
		/// searches only phones whose IsMobile is true.
		/// </summary>
		private bool? _isMain;

		public string Column
		{
			get { return _column; }
			set { _column = value; }
		}

		public bool Active
		{
			// Types 7 and 8 need no value, yet this stays false for them when the text box is
			// empty, while Filter still applies them.
			get { return _type > 0 && !string.IsNullOrEmpty(_value); }
		}

		/// <summary>
		/// Captions in type order: index i is rendered as option value i + 1, so Contains is type 1
		/// and Undefined is type 8.
		/// </summary>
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

		public UserPhoneFilterCondition(string column, string caption, bool? isMain = null)
		{
			_column = column;
			_caption = caption;
			_isMain = isMain;
		}
		public void Init(NameValueCollection req)
		{
			// The value is HTML-encoded on read, so every comparison in Filter uses the encoded
			// text; for example, a&b is matched as a&amp;b.
			_value = req["flt" + _column];
			_value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
			// When the parameter is absent, _type keeps its previous value; when it is present but
			// not a number, TryParse sets it to 0.
			if (!string.IsNullOrEmpty(req["ftt" + _column]))
			{
				int.TryParse(req["ftt" + _column], out _type);
			}
		}

		public string GroupName
		{
			get;
			set;
		}

		public IQueryable<User> Filter(IQueryable<User> list)
		{
			// The flag is checked first, so a flagged condition never reaches the unrestricted
			// tests below.
			if (_isMain == true)
            {
				return FilterMain(list);
			}

			if (_isMain == false)
			{
				return FilterMobile(list);
			}

			// Presence tests run before the value check because types 7 and 8 ignore the value: 7
			// keeps users with at least one phone, and 8 keeps users with none.
			if (_type == 7)
			{
				return list.Where(s => s.UserPhones.Any());
			}
			if (_type == 8)
			{
				return list.Where(s => !s.UserPhones.Any());
			}
			// With no value the text types cannot apply, so the list is returned unfiltered.
			if (string.IsNullOrEmpty(_value))
			{
				return list;
			}
			switch (_type)
			{
				case 1:
					// The negated types (2 and 4) wrap Any in a negation, so a user with no phones
					// at all matches them.
					return list.Where(s => s.UserPhones.Any(ss => ss.Phone.Contains(_value)));
				case 2:
					return list.Where(s => !s.UserPhones.Any(ss => ss.Phone.Contains(_value)));
				case 3:
					return list.Where(s => s.UserPhones.Any(ss => ss.Phone == _value));
				// A user matches only when none of their phones equals the value.
				case 4:
					return list.Where(s => !s.UserPhones.Any(ss => ss.Phone == _value));
				case 5:
					return list.Where(s => s.UserPhones.Any(ss => ss.Phone.StartsWith(_value)));
				case 6:
					return list.Where(s => s.UserPhones.Any(ss => ss.Phone.EndsWith(_value)));
				default:
					return list;
			}
		}

		/// <summary>
		/// Follows the same steps as Filter, but each test considers only phones whose IsMain is
		/// true; for type 8, a user who has phones but none marked main still matches.
		/// </summary>
		private IQueryable<User> FilterMain(IQueryable<User> list)
		{
			if (_type == 7)
			{
				return list.Where(s => s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true));
			}
			if (_type == 8)
			{
				return list.Where(s => !s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true));
			}
			if (string.IsNullOrEmpty(_value))
			{
				return list;
			}
			switch (_type)
			{
				case 1:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true && ss.Phone.Contains(_value)));
				case 2:
					return list.Where(s => !s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true && ss.Phone.Contains(_value)));
				case 3:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true && ss.Phone == _value));
				case 4:
					// Like the unflagged case, a user matches only when no main phone equals the
					// value.
					return list.Where(s => !s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true && ss.Phone == _value));
				case 5:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true && ss.Phone.StartsWith(_value)));
				case 6:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMain != null && ss.IsMain == true && ss.Phone.EndsWith(_value)));
				default:
					return list;
			}
		}
		
		/// <summary>
		/// Same structure as FilterMain, keyed on IsMobile instead of IsMain.
		/// </summary>
		private IQueryable<User> FilterMobile(IQueryable<User> list)
		{
			if (_type == 7)
			{
				return list.Where(s => s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true));
			}
			if (_type == 8)
			{
				return list.Where(s => !s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true));
			}
			if (string.IsNullOrEmpty(_value))
			{
				return list;
			}
			switch (_type)
			{
				case 1:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true && ss.Phone.Contains(_value)));
				case 2:
					return list.Where(s => !s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true && ss.Phone.Contains(_value)));
				case 3:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true && ss.Phone == _value));
				case 4:
					return list.Where(s => !s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true && ss.Phone == _value));
				case 5:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true && ss.Phone.StartsWith(_value)));
				case 6:
					return list.Where(s => s.UserPhones.Any(ss => ss.IsMobile != null && ss.IsMobile == true && ss.Phone.EndsWith(_value)));
				default:
					return list;
			}
		}

		public string Render()
		{
			var sb = new StringBuilder();
			
			sb.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}</label></td>", _column, _caption));
			// The leading option with value 0 lets the user clear the condition.
			sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
			for (var i = 0; i < _types.Length; i++)
			{
				// Marks as selected the option whose value equals the current type.
				sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
			}
			sb.Append("</select></td>");
			// The stored value is already HTML-encoded, so it goes into the attribute unchanged;
			// the text box is hidden for types 7 and 8, which take no value.
			sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {2}\" id=\"flt{0}\" name=\"flt{0}\" value=\"{1}\"/></td></tr></table></div>", _column, _value, (_type == 7 || _type == 8) ? "hidden" : ""));
			return sb.ToString();
		}

		/// <summary>
		/// Возвращает строку URL с параметрами
		/// </summary>
		public override string ToString()
		{
			// Without a condition type the filter adds nothing to the URL, even if a value was
			// sent.
			if (_type <= 0)
			{
				return string.Empty;
			}

			// The value is URL encoded; with type 3 on column "Phone" and value
			// 123 the result is "ftt=3&flt=123" with "Phone" after each prefix.
			return string.Format("ftt{0}={1}&flt{0}={2}", _column, _type, HttpUtility.UrlEncode(HttpUtility.HtmlDecode(_value)));
		}

		/// <summary>
		/// Возвращает строку SQL
		/// </summary>
		public string ToSQLString()
		{
			// This filter contributes no SQL; it works only through Filter.
			return string.Empty;
		}
	}
}
