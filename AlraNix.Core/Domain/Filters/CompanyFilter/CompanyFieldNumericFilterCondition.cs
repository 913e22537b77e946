/*
 * Filters companies by a numeric custom field, identified by a field id, through a small form that
 * posts a comparison type and one or two values. The constructor splits the column argument into a
 * column name and a field id. Init reads the posted type and values back from keys built the same
 * way Render names its controls. Filter then narrows an IQueryable over the field's stored
 * NumericValue, while ToSQLString emits a T-SQL condition for the same types over the XML Data
 * column. Types 1 to 7 are, in order, equal, greater, lower, is in, between, defined and
 * undefined, and ToString writes the state back as query-string pairs for the same keys.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using System.Globalization;
using AlraNix.Common.Helpers;
using LinqKit;

namespace AlraNix.Domain.Filters.CompanyFilter
{ 
	public class CompanyFieldNumericFilterCondition : BaseFilterCondition, IFilterCondition<Company>
	{
		string _column;
		public string Column
		{
			get { return _column; }
			set { _column = value; }
		}
		public bool Active
		{
			get { return _type > 0; }
		}
		private readonly string _caption;
		float _value1;
		float _value2;
		string _values = string.Empty;
		int _type;
        //Id config =--Field=--
		int _fieldId;

		/// <summary>
		/// Labels for option values 1 to 7. Option value i + 1 maps to index i, so this order must
		/// match the type numbers that Filter, ToSQLString and Init test.
		/// </summary>
		readonly string[] _types
			= new string[] {
                ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "Greater", "больше"),
                ResourceHelper.GeneralResource("Filter", "Lower", "меньше"), ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                ResourceHelper.GeneralResource("Filter", "Between", "между"),
                ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };
		readonly AlraNixDataContext _dc;

		public string SafeColumn
		{
			get
			{
				return Column.Replace('.', '_');
			}
		}

		public CompanyFieldNumericFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) : base(classes)
		{
			_column = column;
			_caption = caption;
			// ParseInitialData overwrites _column with the part before the first underscore and
			// sets _fieldId from the part after it. For example, "Price_12" gives Column "Price"
			// and field 12, so the form keys become fttPrice_12, flt1Price_12 and flt2Price_12.
			ParseInitialData(column);
			_dc = dc;
		}

	    public CompanyFieldNumericFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
	    {
	    }

		public IQueryable<Company> Filter(IQueryable<Company> list)
		{
			// A company matches when any of its field rows for _fieldId has a NumericValue. Type 7
			// below is the negation, so companies with no row for the field match it too.
			if (_type == 6)
			{
				return
					list.Where(
						p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true));
			}
			if (_type == 7)
			{
				return
					list.Where(
						p => !p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true));
			}

			switch (_type)
			{
				case 1:
					// A null NumericValue never satisfies these comparisons, so companies without
					// a value for the field are excluded by types 1, 2, 3 and 5.
					return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue == _value1));
				case 2:
					return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue > _value1));
				case 3:
					return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue < _value1));
				case 4:
					// _values holds the raw list text posted for type 4, and it is parsed only
					// when filtering.
					var inputIds = RequestHelper.GetNumberFloatFromString(_values);
					return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && inputIds.Contains((float)pp.NumericValue)));

				case 5:
					return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue >= _value1 && pp.NumericValue <= _value2));
			}
			return list;
		}

		public string Render()
		{
			var res = new StringBuilder();

			res.Append(string.Format(CultureInfo.InvariantCulture, @"<div class=""filterfield {3}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt1{0}_{2}"">{1}</label></td>"
				, SafeColumn, _caption, _fieldId, _classes));

			res.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype fttnumeric"" id=""ftt{0}_{1}"" name=""ftt{0}_{1}""><option value=""0"" />", SafeColumn, _fieldId));

			for (var i = 0; i < _types.Length; i++)
			{
				res.Append(string.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
			}

			res.Append(@"</select></td>");

            // {1} shows _value1 for types 1, 2, 3 and 5, the HTML-encoded raw list for type 4, and
            // nothing otherwise. {3} keeps the second input visible only for type 5, {4} shows the
            // numeric3 span only for type 4, and {6} hides the first input for types 6 and 7,
            // which take no value.
            res.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdvalue""><input class=""form-control numeric {5} {6}"" type=""text"" id=""flt1{0}_{7}"" name=""flt1{0}_{7}"" value=""{1}"" /> <span class=""numeric2 {3}""> {5} <input class=""numeric"" type=""text"" id=""flt2{0}_{7}"" name=""flt2{0}_{7}"" value=""{2}"" /></span><span class=""numeric3 {4}"">{6}</span></td></tr></table></div>",
					SafeColumn, _type > 0 && _type != 6 && _type != 7 && _type != 4 ? _value1.ToString(CultureInfo.InvariantCulture) : _type == 4 ? System.Web.HttpUtility.HtmlEncode(_values) : "", _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "", _type == 5 ? "" : "hidden", _type == 4 ? "" : "hidden", _type == 4 ? "width150px" : "", _type == 6 || _type == 7 ? "hidden" : "", _fieldId));

			return res.ToString();
		}

		public void Init(NameValueCollection req)
		{
            //config - type
			if (!string.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + _fieldId.ToString()]))
			{
			    // A non-numeric type makes TryParse set _type to 0, which turns the condition off.
			    int.TryParse(req["ftt" + SafeColumn + "_" + _fieldId.ToString()], out _type);
			}

			// Type 4 keeps the posted text unparsed and returns before the value fields are read,
			// so _value1 and _value2 keep whatever they held before.
			if (_type == 4)
			{
				_values = req["flt1" + SafeColumn + "_" + _fieldId.ToString()];
				return;
			}
            //config - value
			if (!string.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + _fieldId.ToString()]))
			{
				// Commas become dots, so "3,5" parses as 3.5 under en-US. AllowDecimalPoint admits
				// no sign, so input such as "-2" fails and TryParse sets _value1 to 0.
				float.TryParse(req["flt1" + SafeColumn + "_" + _fieldId.ToString()].Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.CreateSpecificCulture("en-US"), out _value1);
			}
            //config - value2
			if (!string.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + _fieldId.ToString()]))
			{
				float.TryParse(req["flt2" + SafeColumn + "_" + _fieldId.ToString()].Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.CreateSpecificCulture("en-US"), out _value2);
			}
		}

        public string GroupName { get; set; }

	    /// <summary>
	    /// The column argument must contain an underscore, or parseStrColumn[1] throws
	    /// IndexOutOfRangeException. A non-numeric id leaves _fieldId at 0.
	    /// </summary>
	    private void ParseInitialData(string str)
		{
			var parseStrColumn = str.Split('_');
			_column = parseStrColumn[0];
			int.TryParse(parseStrColumn[1], out _fieldId);
		}

		public override string ToString()
		{
		    // Inactive conditions add nothing to the query string. For example, between 10 and 20
		    // on Price_12 yields fttPrice_12=5&flt1Price_12=10&flt2Price_12=20.
		    if (_type <= 0) return string.Empty;
            if (_type == 4)
			    return string.Format(@"ftt{0}_{3}={1}&flt1{0}_{3}={2}", SafeColumn, _type, _values, _fieldId);
		    return
		        string.Format(@"ftt{0}_{4}={1}&flt1{0}_{4}={2}&flt2{0}_{4}={3}", SafeColumn, _type, _value1, _value2, _fieldId);
		}

		public string ToSQLString()
		{
            // Each condition reads the text of the field element whose id attribute equals
            // _fieldId in the XML Data column. Types 6 and 7 test only whether that text is empty.
            if (_type == 6)
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
            if (_type == 7)
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
		    switch (_type)
			{
				case 1:
					// The stored text is cast to float, so fractional values compare as numbers.
					return string.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as float) = {1}", _fieldId, _value1);
				    
				case 2:
			        return string.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as float) > {1}", _fieldId, _value1);
				
				case 3:
			        return string.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as float) < {1}", _fieldId, _value1);
				    
				case 4:
					// Each parsed id adds one OR term inside a single pair of parentheses. For
					// example, ids 3 and 5 give "(...=3 OR ...=5)", so the group stays one operand
					// when it is joined with other conditions.
					var inputIds = RequestHelper.GetIdsFromString(_values);
			        var sb = new StringBuilder();
					foreach (var id in inputIds)
					{
						sb.Append(sb.Length > 0 ? " OR " : "(");
						sb.AppendFormat(CultureInfo.InvariantCulture,
							"CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) as int)={1}",
							_fieldId, id);
					}
					// With no ids parsed the condition matches nothing.
					if (sb.Length == 0) return "1=0";
					sb.Append(")");
					return sb.ToString();
				case 5:
					// Like Filter, this compares the stored field value and includes both ends.
					return string.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as float) >= {1} AND CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as float) <= {2}", _fieldId, _value1, _value2);
            }

			// Types outside 1 to 7, including 0, produce an empty string.
			return string.Empty;
		}
	}
}
