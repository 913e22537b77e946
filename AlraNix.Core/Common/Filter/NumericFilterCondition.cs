/*
 * Holds one condition on an integer property: equal, greater, lower, in a list, between, has a
 * value, or has no value. Init fills the condition code and its operands from request keys named
 * "ftt", "flt1" and "flt2" plus the column name with dots replaced. Filter turns the state into a
 * Dynamic LINQ predicate and ToSQLString into a WHERE fragment on alias [t0]; both use the same
 * case order. Render writes the state into form controls whose visibility depends on the code, and
 * ToString emits the same keys Init reads. A code of 0 leaves queries unchanged.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Text;
using AlraNix.Common.Helpers;

namespace AlraNix.Common.Filter
{
    public class NumericFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity> where TEntity : class, new()
    {
       
        private string _column;

        private readonly string _caption;
        /// <summary>
        /// True for an int? property; Filter then compares "Col.Value" so the operands are plain
        /// ints.
        /// </summary>
        private readonly bool _nullable;
        /// <summary>
        /// _value1 is the single operand, or the lower bound for "between". _value2 is used only as
        /// the upper bound for "between".
        /// </summary>
        private int _value1;
        private int _value2;

        public string Column
        {
            get
            {
                return _column;
            }
            set
            {
                _column = value;
            }
        }

        public bool Active
        {
            get
            {
                return _type > 0;
            }
        }

        public string SafeColumn
        {
            get
            {
                return Column.Replace('.', '_');
            }
        }

        /// <summary>
        /// Raw list text for "is in", kept unparsed so Render and ToString can return it exactly as
        /// typed. RequestHelper.GetIdsFromString turns it into ints only when filtering.
        /// </summary>
        private string _values = string.Empty;

        /// <summary>
        /// Option i is posted as value i + 1 and comes back as _type. This order must agree with
        /// the NumericFilterTypes members used in the comparisons below.
        /// </summary>
        private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                         ResourceHelper.GeneralResource("Filter", "Greater", "больше"),
                                         ResourceHelper.GeneralResource("Filter", "Lower", "меньше"),
                                         ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                                         ResourceHelper.GeneralResource("Filter", "Between", "между"),
                                         ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                         ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")};
        private int _type;

        public NumericFilterCondition(string column, string caption, bool nullable, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            _nullable = nullable;

        }

        public NumericFilterCondition(string column, string caption, bool nullable) : this(column, caption, nullable, string.Empty)
        {
            
        }

        public NumericFilterCondition(string column, string caption) : this(column, caption, false)
        {

        }

        public NumericFilterCondition(string column, string caption, string classes) : this(column, caption, false, classes)
        {

        }

        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            string nullableOp = _nullable ? ".Value" : "";

            if (_type == (int)NumericFilterTypes.Defined)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            }

            if (_type == (int)NumericFilterTypes.Undefined)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            }

            switch (_type)
            {
                case (int) NumericFilterTypes.Equal:
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, nullableOp), _value1);
                case (int) NumericFilterTypes.Greater:
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0", _column, nullableOp), _value1);
                case (int) NumericFilterTypes.Lower:
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, nullableOp), _value1);
                case (int) NumericFilterTypes.IsIn:
                    int[] ids = RequestHelper.GetIdsFromString(_values);
                    // An empty or unusable list matches no rows, instead of being dropped as if no
                    // filter were set.
                    if (ids.Length == 0)
                    {
                        return list.Where(e => false);
                    }
                    StringBuilder idsIn = new StringBuilder();
                    foreach (int i in ids)
                    {
                        // Builds an OR chain. For example, ids {3, 7} on column "Qty" give
                        // "(Qty==3 || Qty==7)", or "(Qty.Value==3 || Qty.Value==7)" when nullable.
                        idsIn.Append(idsIn.Length > 0 ? " || " : "(");
                        idsIn.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}=={2}", _column, nullableOp, i);
                    }
                    idsIn.Append(")");
                    return list.Where(idsIn.ToString());
                case (int) NumericFilterTypes.Between:
                    // Both bounds are inclusive: with 10 and 20, rows with 10 through 20 pass. If
                    // _value1 is above _value2, no row passes.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} <= @1", _column, nullableOp), _value1, _value2);
            }
            return list;
        }

        public string Render()
        {
            StringBuilder result = new StringBuilder();

            // The first option, value 0, is the blank choice that turns the condition off.
            result.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}</label></td>", SafeColumn, _caption, _classes));
            result.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", SafeColumn));
            for (int i = 0; i < _types.Length; i++)
            {
                result.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", (i + 1), _types[i], _type == i + 1 ? " selected" : ""));
            }

            result.Append("</select></td>");

            // Argument 1 fills the first input with _value1 for the single-operand codes and with
            // the HTML-encoded list for "is in", otherwise leaving it empty. Argument 2 shows
            // _value2 only for "between". Arguments 3 and 4 hide the second input's span and the
            // numeric3 span unless the code is "between" or "is in". Argument 5 widens the first
            // input for "is in", and argument 6 hides it for the two null tests.
            result.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>",
                                                 SafeColumn,
                                                 _type > 0 &&
                                                 _type != (int)NumericFilterTypes.Defined &&
                                                 _type != (int)NumericFilterTypes.Undefined &&
                                                 _type != (int)NumericFilterTypes.IsIn
                                                     ? _value1.ToString(CultureInfo.InvariantCulture)
                                                     : _type == (int)NumericFilterTypes.IsIn ? WebUtility.HtmlEncode(_values) : "",
                                                 _type == (int)NumericFilterTypes.Between
                                                     ? _value2.ToString(CultureInfo.InvariantCulture)
                                                     : "",
                                                 _type == (int)NumericFilterTypes.Between ? "" : "hidden",
                                                 _type == (int)NumericFilterTypes.IsIn ? "" : "hidden",
                                                 _type == (int)NumericFilterTypes.IsIn ? "width150px" : "",
                                                 _type == (int)NumericFilterTypes.Defined || _type == (int)NumericFilterTypes.Undefined ? "hidden" : ""));

            return result.ToString();
        }

        /// <summary>
        /// A key that is missing or empty leaves the earlier field untouched. A value that fails
        /// int.TryParse becomes 0, so a bad code turns the filter off and a bad operand filters
        /// against 0.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            if (!string.IsNullOrEmpty(req["ftt"+SafeColumn]))
            {
                int.TryParse(req["ftt"+ SafeColumn], out _type);
            }

            // For "is in", the text is stored as posted, even if null, and the integer operands
            // are left unread.
            if (_type == (int)NumericFilterTypes.IsIn)
            {
                _values = req["flt1" + SafeColumn];
                return;
            }

            if (!string.IsNullOrEmpty(req["flt1" + SafeColumn]))
            {
                int.TryParse(req["flt1" + SafeColumn], out _value1);
            }

            if (!string.IsNullOrEmpty(req["flt2" + SafeColumn]))
            {
                int.TryParse(req["flt2" + SafeColumn], out _value2);
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Produces keys Init reads back. For example, a "between" condition with 10 and 20 on
        /// "Qty" gives "fttQty=&lt;code&gt;&amp;flt1Qty=10&amp;flt2Qty=20", while "is in" sends the
        /// raw list text as flt1.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }

            if (_type == (int)NumericFilterTypes.IsIn)
            {
                return string.Format(CultureInfo.InvariantCulture, "ftt{0}={1}&flt1{0}={2}", SafeColumn, _type, _values);
            }

            return string.Format(CultureInfo.InvariantCulture, "ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", SafeColumn, _type, _value1, _value2);
        }

        /// <summary>
        /// Mirrors Filter with the operands written inline.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == (int)NumericFilterTypes.Defined)
            {
                return string.Format("[t0].{0} IS NOT NULL", _column);
            }

            if (_type == (int)NumericFilterTypes.Undefined)
            {
                return string.Format("[t0].{0} IS NULL", _column);
            }

            switch (_type)
            {
                case (int)NumericFilterTypes.Equal:
                    return string.Format("[t0].{0} = {1}", _column, _value1);
                case (int)NumericFilterTypes.Greater:
                    return string.Format("[t0].{0} > {1}", _column, _value1);
                case (int)NumericFilterTypes.Lower:
                    return string.Format("[t0].{0} < {1}", _column, _value1);
                case (int)NumericFilterTypes.IsIn:
                    int[] ids = RequestHelper.GetIdsFromString(_values);
                    if (ids.Length == 0)
                    {
                        // "(1=0)" is always false, which matches Filter returning no rows for an
                        // empty list.
                        return "(1=0)";
                    }
                    StringBuilder idsIn = new StringBuilder();
                    foreach (int i in ids)
                    {
                        // For example, ids {3, 7} on "Qty" give "([t0].Qty=3 OR [t0].Qty=7)".
                        idsIn.Append(idsIn.Length > 0 ? " OR " : "(");
                        idsIn.AppendFormat(CultureInfo.InvariantCulture, "[t0].{0}={1}", _column, i);
                    }
                    idsIn.Append(")");
                    return idsIn.ToString();
                case (int)NumericFilterTypes.Between:
                    return string.Format("[t0].{0} >= {1} AND [t0].{0} <= {2}", _column, _value1, _value2);
            }
            return string.Empty;
        }
    }
}
