/*
 * Holds one condition on a Guid property: "equals a value", "has a value" or "has no value". It
 * moves that condition between an HTML form, request parameters, a Dynamic LINQ query and a SQL
 * fragment. Init fills the condition code and value from request keys built from the column name.
 * Filter and ToSQLString turn that state into a predicate, Render writes it back into form
 * controls, and ToString writes it as query-string pairs. Until Init reads a code above 0, nothing
 * is filtered.
 */
using AlraNix.Common.Helpers;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;

namespace AlraNix.Common.Filter
{
    public class GuidFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity> where TEntity : class, new()
    {

        private string _column;
        private readonly string _caption;
        private readonly bool _nullable;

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

        /// <summary>
        /// A code of 0 or below means nothing was chosen. In that case Filter returns the query
        /// unchanged and ToString returns an empty string.
        /// </summary>
        public bool Active
        {
            get
            {
                return _type > 0;
            }
        }

        /// <summary>
        /// Used for HTML ids and request keys, so a path such as "Owner.Id" becomes "Owner_Id"
        /// there. Filter and ToSQLString keep the dotted Column.
        /// </summary>
        public string SafeColumn
        {
            get
            {
                return Column.Replace('.', '_');
            }
        }

        private string _values = string.Empty;

        /// <summary>
        /// Render gives entry i the option value i + 1, and that value returns through Init as
        /// _type. This order therefore has to agree with the GuidFilterTypes members that Filter
        /// compares against.
        /// </summary>
        private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                         ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                         ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")};
        /// <summary>
        /// Guid.Empty until Init parses a value. Posted text that fails Guid.TryParse also resets
        /// it to Guid.Empty.
        /// </summary>
        private Guid _value1;
        private int _type;

        public GuidFilterCondition(string column, string caption, bool nullable, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _nullable = nullable;
        }

        public GuidFilterCondition(string column, string caption, bool nullable)
            : this(column, caption, nullable, string.Empty)
        {
        }

        public GuidFilterCondition(string column, string caption)
            : this(column, caption, false)
        {

        }

        public GuidFilterCondition(string column, string caption, string classes)
            : this(column, caption, false, classes)
        {

        }

        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            string nullableOp = _nullable ? ".Value" : "";

            if (_type == (int)GuidFilterTypes.Defined)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            }

            if (_type == (int)GuidFilterTypes.Undefined)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            }
            
            if (_type == (int)GuidFilterTypes.Equal)
            {
               return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, nullableOp), _value1);
            }

            return list;
        }

        public string Render()
        {
            StringBuilder result = new StringBuilder();

            result.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}</label></td>", SafeColumn, _caption, _classes));
            // The leading option with value 0 is the blank choice that leaves the condition
            // inactive.
            result.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttguid\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />",
                                                SafeColumn));
            for (int i = 0; i < _types.Length; i++)
            {
                result.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", (i + 1), _types[i],
                                                     _type == i + 1 ? " selected" : ""));
            }

            result.Append("</select></td>");

            // The stored Guid is shown only for a code above 0 that needs a value. The input gets
            // the hidden class for "has a value" and "has no value".
            result.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control fltguid {2} {3}\" type=\"text\" id=\"flt{0}\" name=\"flt{0}\" value=\"{1}\" /></td></tr></table></div>",
                                                 SafeColumn,
                                                 (_type > 0 && _type != (int)GuidFilterTypes.Defined && _type != (int)GuidFilterTypes.Undefined) ?_value1.ToString() : "",
                                                 _type==(int)NumericFilterTypes.IsIn?"width150px":"",
                                                 _type == (int)GuidFilterTypes.Defined || _type == (int)GuidFilterTypes.Undefined ? "hidden" : ""));

            return result.ToString();
        }

        /// <summary>
        /// A key that is missing or empty leaves the earlier field untouched. A code that fails
        /// int.TryParse sets _type to 0, which turns the filter off.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            if (!string.IsNullOrEmpty(req["ftt"+SafeColumn]))
            {
                int.TryParse(req["ftt"+ SafeColumn], out _type);
            }

            // Render posts the value under "flt" plus SafeColumn, while ToString emits "flt1" plus
            // SafeColumn, so both keys are accepted and "flt" is tried first.
            string flt = req["flt" + SafeColumn];
            if (string.IsNullOrEmpty(flt))
            {
                flt = req["flt1" + SafeColumn];
            }

            if (!string.IsNullOrEmpty(flt))
            {
                Guid.TryParse(flt, out _value1);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }

            if (_type == (int)NumericFilterTypes.IsIn)
            {
                return string.Format("ftt{0}={1}&flt1{0}={2}", SafeColumn, _type, _values);
            }
            

            return string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}=", SafeColumn, _type, _value1);
        }

        /// <summary>
        /// Covers the same cases as Filter as a WHERE fragment on alias [t0], with the Guid written
        /// inline in quotes. Any other code gives an empty string.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == (int)GuidFilterTypes.Defined)
            {
                return string.Format("[t0].{0} IS NOT NULL", _column);
            }

            if (_type == (int)GuidFilterTypes.Undefined)
            {
                return string.Format("[t0].{0} IS NULL", _column);
            }

            if (_type == (int)GuidFilterTypes.Equal)
            {
                return string.Format("[t0].{0} = '{1}'", _column, _value1);
            }
            return string.Empty;
        }
    }
}
