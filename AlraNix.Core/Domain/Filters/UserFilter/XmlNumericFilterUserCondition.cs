/*
 * Filters users by a numeric field kept in their XML data, picked by field id, under seven
 * conditions: equal, greater, lower, in a list, between, defined and undefined. Init reads the
 * condition code and operands from request keys that embed the column and field id. Render writes
 * the HTML form with those same keys, so a posted form goes back through Init. Filter applies the
 * condition to a LINQ query through the data context's attribute function, ToSQLString builds a
 * matching SQL predicate over the Data XML column, and ToString writes the state as a query
 * string. Code 0 means no condition.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.UserFilter
{
    public class XmlNumericFilterUserCondition : BaseFilterCondition, IFilterCondition<User>
    {
        #region Properties

        private string _column;

        private readonly string _caption;

        /// <summary>
        /// Condition labels; entry i is offered as option value i+1, so 1 is equal, 2 greater, 3
        /// lower, 4 in list, 5 between, 6 defined and 7 undefined, the codes that Filter and
        /// ToSQLString switch on.
        /// </summary>
        private readonly string[] _types = new string[]
            {
                ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                ResourceHelper.GeneralResource("Filter", "Greater", "больше"),
                ResourceHelper.GeneralResource("Filter", "Lower", "меньше"),
                ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                ResourceHelper.GeneralResource("Filter", "Between", "между"),
                ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
            };

        /// <summary>
        /// Operands set by Init for types 1, 2, 3 and 5; _value2 serves only as the upper bound of
        /// type 5.
        /// </summary>
        private float _value1, _value2;
        /// <summary>
        /// Selected condition code, 0 when none; Init sets it from the ftt key.
        /// </summary>
        private int _type;
        /// <summary>
        /// Field id taken from the column argument; it selects the XML field and ends every form
        /// key.
        /// </summary>
        private int _fieldId = 0;
        private readonly AlraNixDataContext _dc;

        public string Column
        {
            get { return this._column; }
            set { this._column = value; }
        }

        public bool Active
        {
            // Any positive code counts as active, including 6 and 7, which need no operand.
            get { return _type > 0; }
        }

        public string SafeColumn
        {
            // Example: column "a.b" with field id 12 gives the type key "ftta_b_12".
            get { return Column.Replace('.', '_'); }
        }

        /// <summary>
        /// Raw list text for type 4, HTML-encoded by Init and parsed into numbers only when
        /// filtering or writing SQL.
        /// </summary>
        private string _values = String.Empty;

        #endregion Properties

        public XmlNumericFilterUserCondition(AlraNixDataContext dc, string column, string caption,
                                             string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            // Overwrites the _column set above with the text before the first underscore and reads
            // the field id from the text after it; "Data_12" gives column Data and field id 12.
            // The argument must contain an underscore, or parts[1] throws.
            ParseInitialData(column);
            _dc = dc;
        }

        public XmlNumericFilterUserCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "")
        {
        }

        #region IFilterCondition<User> Members

        public IQueryable<User> Filter(IQueryable<User> list)
        {
            // Types 6 and 7 ignore the operands and only test whether the user has any value for
            // the field.
            if (_type == 6)
                return list.Where(l => _dc.uf_GetNumericUserAttribute(l.Id, this._fieldId) != null);

            if (_type == 7)
                return list.Where(l => _dc.uf_GetNumericUserAttribute(l.Id, this._fieldId) == null);

            // Types 1 to 3 compare a nullable value, so a user without the field never matches,
            // because a lifted comparison with null is false.
            switch (_type)
            {
                case 1:
                    {
                            return list.Where(l => _dc.uf_GetNumericUserAttribute(l.Id, this._fieldId) == _value1);
                    }
                case 2:
                    {
                            return list.Where(l => _dc.uf_GetNumericUserAttribute(l.Id, this._fieldId) > _value1);
                    }
                case 3:
                    {
                            return list.Where(l => _dc.uf_GetNumericUserAttribute(l.Id, this._fieldId) < _value1);
                    }
                case 4:
                    {
                        // The list is parsed on each call; a user matches when its value equals
                        // any listed number.
                        float[] inputIds = RequestHelper.GetNumberFloatFromString(this._values);
                        // The null test comes before the float cast, so the cast only sees users
                        // that have a value.
                        return
                            list.Select(x => new { user = x, attribute = _dc.uf_GetNumericUserAttribute(x.Id, this._fieldId) })
                                .Where(x => x.attribute != null && inputIds.Contains((float)x.attribute)).Select(x => x.user);
                    }
                case 5:
                    {
                        // Both bounds are inclusive: bounds 2 and 5 keep 2, 3.5 and 5. A lower
                        // bound above the upper one matches nobody.
                        return
                            list.Select(x => new { user = x, attribute = _dc.uf_GetNumericUserAttribute(x.Id, this._fieldId) })
                                .Where(x => x.attribute >= _value1 && x.attribute <= _value2).Select(x => x.user);
                    }
            }
            // Code 0 or any unknown code leaves the query unchanged.
            return list;
        }

        #endregion
        #region IFilterCondition Members

        public string Render()
        {
            StringBuilder res = new StringBuilder();
            // The label points at the first operand input, whose id is the flt1 key that Init
            // reads.
            res.Append(string.Format(CultureInfo.InvariantCulture,
                                     "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}\">{1}</label></td>",
                                     SafeColumn, _caption, _fieldId, _classes));
            // The empty option with value 0 lets the user clear the condition.
            res.Append(string.Format(CultureInfo.InvariantCulture,
                                     "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />",
                                     SafeColumn, _fieldId));
            // The option equal to _type is marked selected, so a re-rendered form keeps the chosen
            // condition.
            for (int i = 0; i < _types.Length; i++)
            {
                res.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1,
                                         _types[i], _type == i + 1 ? " selected" : ""));
            }
            res.Append("</select></td>");
            // The first input shows _value1 for types 1, 2, 3 and 5, the list text for type 4 and
            // nothing for 6 and 7. The second input, inside the numeric2 span, is visible only for
            // type 5, and the numeric3 span only for type 4. Invariant formatting writes a point,
            // which Init parses back.
            res.Append(string.Format(CultureInfo.InvariantCulture,
                                     "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}_{7}\" name=\"flt1{0}_{7}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}_{7}\" name=\"flt2{0}_{7}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>", SafeColumn
                  , _type > 0 && _type != 6 && _type != 7 && _type != 4 ? _value1.ToString(CultureInfo.InvariantCulture) : _type == 4 ? this._values : ""
                  , _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : ""
                  , _type == 5 ? "" : "hidden"
                  , _type == 4 ? "" : "hidden"
                  , _type == 4 ? "width150px" : ""
                  , _type == 6 || _type == 7 ? "hidden" : ""
                  ,_fieldId));
            return res.ToString();
        }

        public void Init(NameValueCollection req)
        {
            // If the type key is missing or empty, _type keeps its previous value; a non-numeric
            // value makes TryParse set it to 0, which turns the filter off.
            if (!String.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + this._fieldId.ToString()]))
            {
                int.TryParse(req["ftt" + SafeColumn + "_" + this._fieldId.ToString()], out _type);
            }
            // For a list only the text is kept, HTML-encoded before Render writes it back into the
            // value attribute.
            if (_type == 4)
            {
                _values = req["flt1" + SafeColumn + "_" + this._fieldId.ToString()];
                _values = _values != null ? HttpUtility.HtmlEncode(_values) : _values;
            }
            else
            {
                if (!String.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + this._fieldId.ToString()]))
                {
                    // Commas become points and en-US parsing is used, so "3,5" and "3.5" both give
                    // 3.5. AllowDecimalPoint alone admits no sign or group separator, so "-2"
                    // fails and TryParse sets _value1 to 0. A missing key keeps the old value.
                    float.TryParse(req["flt1" + SafeColumn + "_" + this._fieldId.ToString()].Replace(",", "."),
                                   System.Globalization.NumberStyles.AllowDecimalPoint,
                                   System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out _value1);
                }
                if (!String.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + this._fieldId.ToString()]))
                {
                    float.TryParse(req["flt2" + SafeColumn + "_" + this._fieldId.ToString()].Replace(",", "."),
                                   System.Globalization.NumberStyles.AllowDecimalPoint,
                                   System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out _value2);
                }
            }
        }

        public string GroupName { get; set; }

        #endregion

        private void ParseInitialData(string str)
        {
            var parts = str.Split('_');
            _column = parts[0];
            // A non-numeric suffix leaves _fieldId at 0.
            int.TryParse(parts[1], out _fieldId);
        }

        #region ToString

        public override string ToString()
        {
            // An inactive filter adds nothing to the query string.
            if (_type <= 0) return string.Empty;
            // The keys are the ones Init reads, so parsing this string back restores the filter;
            // type 4 carries the list and the other types carry both operands.
            if (_type == 4)
                return string.Format("ftt{0}_{3}={1}&flt1{0}_{3}={2}", SafeColumn, _type, _values, _fieldId);
            else
                return string.Format("ftt{0}_{4}={1}&flt1{0}_{4}={2}&flt2{0}_{4}={3}", SafeColumn, _type, _value1, _value2, _fieldId);
        }

        #endregion

        public string ToSQLString()
        {
            // The XML field is read as text; type 6 tests for non-empty text and type 7 for empty
            // text.
            if (_type == 6)
                return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) != ''", _fieldId);

            if (_type == 7)
                return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) = ''", _fieldId);

            // Example: field id 12, type 2 and _value1 3.5 give
            // CAST(CAST(Data.query('data(/data/field[@id="12"])')AS nvarchar(max)) as float) >
            // 3.5.
            switch (_type)
            {
                case 1:
                    {
                        // Types 1 to 3 cast the field to float. The value is formatted with the
                        // invariant culture, so a fraction is written with a point.
                        return string.Format(CultureInfo.InvariantCulture, @"CAST(CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) as float) = {1}", _fieldId, _value1);
                    }
                case 2:
                    {
                        return string.Format(CultureInfo.InvariantCulture, @"CAST(CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) as float) > {1}", _fieldId, _value1);
                    }
                case 3:
                    {
                        return string.Format(CultureInfo.InvariantCulture, @"CAST(CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) as float) < {1}", _fieldId, _value1);
                    }
                case 4:
                    {
                        // Here the list text is parsed as integer ids, and each id is compared
                        // with the field cast to int.
                        int[] ids = RequestHelper.GetIdsFromString(_values);
                        StringBuilder sb = new StringBuilder();
                        foreach (int id in ids)
                        {
                            // The first id opens a parenthesis and each later id adds " OR ",
                            // giving "(a=1 OR a=2)". An empty list gives "(1=0)", matching no rows.
                            sb.Append((sb.Length > 0) ? " OR " : "(");
                            sb.AppendFormat(CultureInfo.InvariantCulture,
                                @"CAST(CAST(Data.query('data(/data/field[@id=""{0}""])') AS nvarchar(max)) as int)={1}", _fieldId, id);
                        }
                        sb.Append(sb.Length > 0 ? ")" : "(1=0)");
                        return sb.ToString();
                    }
                case 5:
                    {
                        // Type 5 uses inclusive bounds on the XML field, as Filter does on the
                        // attribute.
                        return string.Format(CultureInfo.InvariantCulture, @"CAST(CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) as float) >= {1} AND CAST(CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) as float) <= {2}", _fieldId, _value1, _value2);
                    }
            }
            // No condition gives an empty string.
            return string.Empty;
        }
    }
}
