/*
 * Builds one numeric task-field filter condition from a key of the form column_taskType_field. The
 * constructor splits that key, and Init then reads the operator code and operands from form values
 * named with the same suffix. Filter and OrFilter turn the operator into LINQ predicates over
 * TaskFieldValues, while ToSQLString builds an equivalent SQL fragment against the XML Data
 * column. Render writes the HTML controls, and ToString writes the query string that Init can read
 * back. Init has to run first; otherwise the operator code stays 0 and each method returns its
 * empty result.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;

namespace AlraNix.Domain.Filters
{
	public class TaskFieldNumericFilterCondition : BaseFilterCondition, IFilterCondition<Task>, IOrFilterCondition<Task>
	{
		private string _column;
		private readonly string _caption;
		private decimal _value1;
		private decimal _value2;
		/// <summary>
		/// Operator code: 0 means inactive, and 1 to 7 are equal, greater, lower, in list, between,
		/// defined and undefined. Each code is its position in _types plus one.
		/// </summary>
		private int _type;
		private int _fieldId;
		private int _taskTypeId;
		private readonly AlraNixDataContext _dc;

		public string Column
		{
			get { return _column; }
			set { _column = value; }
		}

		public bool Active
		{
			get { return _type > 0; }
		}

		public string SafeColumn
		{
			// Dots would break the HTML id and name attributes and the form keys that Init looks
			// up, so they become underscores.
			get { return Column.Replace('.', '_'); }
		}

		/// <summary>
		/// Raw list text, used only when _type is 4. RequestHelper parses it into decimals each
		/// time it is needed.
		/// </summary>
		private string _values = string.Empty;

		private readonly string[] _types =
        {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "Greater", "больше"),
            ResourceHelper.GeneralResource("Filter", "Lower", "меньше"),
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "Between", "между"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
        };

		public TaskFieldNumericFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) :
			base(classes)
		{
			_column = column;
			_caption = caption;
			// ParseInitialData overwrites _column, so Column ends up holding only the first
			// segment. For example, "Price_3_12" gives _column "Price", _taskTypeId 3 and _fieldId
			// 12.
			ParseInitialData(column);
			_dc = dc;
		}

		public TaskFieldNumericFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "") { }

		public IQueryable<Task> Filter(IQueryable<Task> list)
		{
			switch (_type)
			{
                case 6:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true));
                case 7:
                    // Two cases match here: a task of this type with no row for the field, or a
                    // task with a row whose NumericValue is null. The type check applies only to
                    // the first case.
                    return list.Where(p => (p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId)) || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.NumericValue.HasValue));
                case 1:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue == _value1));
                case 2:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue > _value1));
                case 3:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue < _value1));
                case 4:
                    // If the list parses to nothing, the case breaks out and the query is returned
                    // unfiltered.
                    var inputIds = RequestHelper.GetNumberDecimalFromString(_values);
                    if (inputIds.Length > 0)
                    {
                        return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true && inputIds.Contains(pp.NumericValue.Value)));
                    }
                    break;
                case 5:
                    // Both ends are inclusive. If _value1 is greater than _value2, no task
                    // matches.
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue >= _value1 && pp.NumericValue <= _value2));
			}
			// Code 0, codes above 7 and an empty list all reach this point and leave the query
			// unchanged.
			return list;
		}

		public string Render()
		{
			var ret = new StringBuilder();

            // The label, select and inputs share the suffix _taskTypeId_fieldId. Init builds the
            // same keys to read the posted values back.
            ret.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}_{3}\">{1}</label></td>",
				SafeColumn, _caption, _taskTypeId, _fieldId, _classes));

			// The blank first option has value 0, so choosing it makes the condition inactive.
			ret.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />",
				SafeColumn, _taskTypeId, _fieldId));
			for (var i = 0; i < _types.Length; i++)
			{
				// Value i + 1 makes each option's value equal its operator code, and the current
				// code is marked selected.
				ret.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
					i + 1, _types[i], _type == i + 1 ? " selected" : ""));
			}
			ret.Append("</select></td>");

			// The first input shows _value1 for codes 1, 2, 3 and 5, the HTML-encoded list text
			// for code 4, and nothing for codes 6 and 7. The second input's span is visible only
			// for Between.
			ret.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}_{7}_{8}\" name=\"flt1{0}_{7}_{8}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}_{7}_{8}\" name=\"flt2{0}_{7}_{8}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>",
				SafeColumn,
				(_type > 0 && _type != 6 && _type != 7 && _type != 4) ? _value1.ToString(CultureInfo.InvariantCulture) : (_type == 4 ? WebUtility.HtmlEncode(_values) : ""),
				_type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "",
				_type == 5 ? "" : "hidden", 
				_type == 4 ? "" : "hidden",
				_type == 4 ? "width150px" : "",
				(_type == 6 || _type == 7) ? "hidden" : "",
                _taskTypeId, _fieldId));
			return ret.ToString();
		}

		public void Init(NameValueCollection req)
		{
			// If the ftt key is missing or empty, _type keeps its current value. If the value is
			// not an integer, TryParse sets _type to 0.
			if (!String.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()])) { int.TryParse(req["ftt" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()], out _type); }
			if (_type == 4)
			{
				// The list text is stored as posted, without parsing. Render encodes it before
				// output.
				_values = req["flt1" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()];
			}
			else
			{
				if (!String.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]))
				{
					// AllowDecimalPoint with en-US accepts only a dot separator, with no sign and
					// no grouping. So "-5" or "1,000" fail, and TryParse then sets _value1 to 0.
					decimal.TryParse(req["flt1" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()], NumberStyles.AllowDecimalPoint,
						CultureInfo.CreateSpecificCulture("en-US"), out _value1);
				}
				if (!String.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]))
				{
					decimal.TryParse(req["flt2" + SafeColumn + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()], NumberStyles.AllowDecimalPoint,
						CultureInfo.CreateSpecificCulture("en-US"), out _value2);
				}
			}
		}

	    public string GroupName { get; set; }

        private void ParseInitialData(string str)
		{
			// The key needs at least two underscores, or indexing aData[2] throws. A part that is
			// not an integer leaves its id at 0.
			var aData = str.Split('_');
			_column = aData[0];
            int.TryParse(aData[1], out _taskTypeId);
			int.TryParse(aData[2], out _fieldId);
		}

		public override string ToString()
		{
			if (_type <= 0) return string.Empty;
			// For field 12 of type 3 on column Price, "greater than 5" gives
			// "fttPrice_3_12=2&flt1Price_3_12=5&flt2Price_3_12=0". The decimals are formatted with
			// the invariant culture.
			return _type == 4
				? string.Format("ftt{0}_{3}_{4}={1}&flt1{0}_{3}_{4}={2}", SafeColumn, _type, _values, _taskTypeId, _fieldId)
				: string.Format(CultureInfo.InvariantCulture, "ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}", SafeColumn, _type, _value1, _value2, _taskTypeId, _fieldId);
		}

		public string ToSQLString()
		{
            if (_type == 6)
            {
                // Defined means the field's text inside the XML Data column is not empty.
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _taskTypeId, _fieldId);
            }
            if (_type == 7)
            {
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _taskTypeId, _fieldId);
            }
			switch (_type)
			{
                case 1:
                    // The field text is cast to float before the comparison. The invariant culture
                    // keeps a dot in the decimal literal.
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) = {2}", _taskTypeId, _fieldId, _value1);
                case 2:
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) > {2}", _taskTypeId, _fieldId, _value1);
                case 3:
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) < {2}", _taskTypeId, _fieldId, _value1);
                case 4:
                    var inputIds = RequestHelper.GetNumberDecimalFromString(_values);
                    var sb = new StringBuilder();
                    sb.AppendFormat("TypeId={0} AND ", _taskTypeId);
                    // Remembering the prefix length shows whether a value has been written yet.
                    // For [1, 2.5] with type 3, the result is "TypeId=3 AND (CAST(...)=1 OR
                    // CAST(...)=2.5)".
                    var prefixLength = sb.Length;

                    foreach (var inputId in inputIds)
                    {
                        sb.Append(sb.Length > prefixLength ? " OR " : "(");
                        sb.AppendFormat(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) as float)={1}", _fieldId, inputId);
                    }
                    sb.Append(")");

                    return sb.ToString();
                case 5:
                    // Both bounds are inclusive, matching the LINQ Between case in Filter.
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) >= {2} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) <= {3}", _taskTypeId, _fieldId, _value1, _value2);
			}
			// Codes 0 and above 7 produce no SQL condition.
			return string.Empty;
		}

		/// <summary>
		/// This builds the same predicates as Filter, wrapped as specifications so a caller can
		/// combine them with OR.
		/// </summary>
		public ISpecification<Task> OrFilter()
		{
			switch (_type)
			{
                case 6:
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true));
                case 7:
                    return new Specification<Task>(p => (p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId)) || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.NumericValue.HasValue));
                case 1:
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue == _value1));
                case 2:
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue > _value1));
                case 3:
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue < _value1));
                case 4:
                    var inputIds = RequestHelper.GetNumberDecimalFromString(_values);
                    if (inputIds.Length > 0)
                    {
                        return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true && inputIds.Contains(pp.NumericValue.Value)));
                    }
                    break;
                case 5:
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue >= _value1 && pp.NumericValue <= _value2));
			}
			// Returns null instead of a specification for code 0, for unknown codes and for an
			// empty list.
			return null;
		}
	}
}
