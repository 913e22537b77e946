/*
 * Filters companies on one text custom field, with the choice coming from posted form values.
 * ParseInitialData runs in the constructor and sets _column and _fieldId. Every request key is
 * built from those two, so they must be set before Init reads "ftt" (the type) and "flt" (the
 * text). Filter then applies the choice to a LINQ query over CompanyFieldValues. ToSQLString gives
 * the same choice as a condition on the XML Data column, and Render and ToString write the choice
 * back out under the keys that Init reads.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using System.Globalization;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    /// <summary>
    /// Filter on one text custom field. Types 1 to 8 follow _types order; 7 and 8 (defined,
    /// undefined) work without a value, the rest need one.
    /// </summary>
    public class CompanyFieldStringFilterCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// After construction this holds only the part before the underscore, because
        /// ParseInitialData overwrites the value passed in.
        /// </summary>
        private string _column;
        public string DataColumn { get; set; }
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }
        public bool Active
        {
            // Types 7 and 8 are active without a value; the rest also need one.
            get { return _type > 0 && (_type == 7 || _type == 8 || !string.IsNullOrEmpty(_value)); }
        }
        private readonly string _caption;
        private string _value;
        /// <summary>
        /// 0 means no filter, and 1 to 8 are the _types index plus one. Larger numbers match no
        /// case, so Filter returns the list unchanged and ToSQLString returns an empty string.
        /// </summary>
        private int _type;
        readonly string[] _types
            = { ResourceHelper.GeneralResource("Filter", "Contains", "содержит"), ResourceHelper.GeneralResource("Filter", "NotContains", "не содержит"), ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                ResourceHelper.GeneralResource("Filter", "NotEqual", "не равно"), ResourceHelper.GeneralResource("Filter", "StartsWith", "начинается с"), ResourceHelper.GeneralResource("Filter", "EndsWith", "заканчивается на"),
                ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };
        readonly AlraNixDataContext _dc;


        //Id config =--Field=--
        int _fieldId;

        public CompanyFieldStringFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
        {
        }

        public CompanyFieldStringFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;
            // This must come after the assignment above, since it replaces _column with the name
            // part; for example, "Field_12" leaves "Field".
            ParseInitialData(column);
        }

        //Id dataColumn= =--Field=--
        public CompanyFieldStringFilterCondition(AlraNixDataContext dc, string data, string column, string caption, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            DataColumn = data;
            _dc = dc;
            // The column string gives the name and id here too, so DataColumn plays no part in
            // building the request keys.
            ParseInitialData(column);
        }

        public void Init(NameValueCollection req)
        {
            // The value is read on every call, so a missing "flt" key resets it to null. _type
            // keeps its earlier value when the "ftt" key is missing or empty.
            _value = req["flt" + _column + "_" + _fieldId.ToString()];
            // The value is held as posted. Render HTML-encodes it when writing it into the page.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId.ToString()]))
            {
                // A value that does not parse sets _type to 0 and turns the filter off.
                int.TryParse(req["ftt" + _column + "_" + _fieldId.ToString()], out _type);
            }
        }
        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // Expects "name_id", e.g. "Field_12"; with no underscore the index 1 lookup throws.
            var parseStrColumn = str.Split('_');
            _column = parseStrColumn[0];
            int.TryParse(parseStrColumn[1], out _fieldId);
        }

        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // Defined keeps a company if any of its rows for this field has a non-empty Value.
            // Undefined keeps the rest, including companies with no row for the field.
            if (_type == 7)
            {
                return
                    list.Where(
                        p =>
                            p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value != ""));
            }
            if (_type == 8)
            {
                return
                    list.Where(
                        p =>
                            !p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value != ""));
            }
            // Types 1 to 6 with no value leave the list unfiltered.
            if (string.IsNullOrEmpty(_value)) return list;
            switch (_type)
            {
                // Types 1 to 6 need a row for this field, so a company without one never matches
                // any of them.
                case 1:
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.Contains(_value)));
                case 2:
                    // This matches companies that have this field with a value not containing the
                    // text, not companies missing the field.
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.Value.Contains(_value)));
                case 3:
                    // The whole stored text must equal the value, not just part of it.
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value == _value));
                case 4:
                    // Like case 2, this keeps only companies that have the field with some other
                    // value.
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value != _value));
                case 5:
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.StartsWith(_value)));
                case 6:
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.EndsWith(_value)));
            }
            return list;
        }

        public string Render()
        {
            var res = new StringBuilder();

            // The label points at the value box id "flt{column}_{id}", which is the same key Init
            // reads the text from.
            res.Append(string.Format(CultureInfo.InvariantCulture, @"<div class=""filterfield {3}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt{0}_{2}"">{1}</label></td>", _column, _caption, _fieldId, _classes));
            res.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype ftttext"" id=""ftt{0}_{1}"" name=""ftt{0}_{1}""><option value=""0"" />", _column, _fieldId));
            // The option value is the index plus one; for example, index 0 ("Contains") gives 1,
            // which matches case 1 in Filter.
            for (var i = 0; i < _types.Length; i++)
            {
                res.Append(string.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }

            res.Append(@"</select></td>");
            // The value is HTML-encoded into the attribute. The box is hidden for defined and
            // undefined.
            res.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdvalue""><input type=""text"" class=""form-control flttext {2}"" id=""flt{0}_{3}"" name=""flt{0}_{3}"" value=""{1}""/></td></tr></table></div>", _column, System.Web.HttpUtility.HtmlEncode(_value), _type == 7 || _type == 8 ? "hidden" : "", _fieldId));

            return res.ToString();
        }

        public override string ToString()
        {
            // Inactive filters add nothing to the query string.
            if (_type <= 0) return string.Empty;
            // For example, column "Field", id 12, type 3 and value "abc" give
            // "fttField_12=3&fltField_12=abc", the keys Init reads back.
            return string.Format(@"ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type, _value, _fieldId);
        }

        public string ToSQLString()
        {
            // Defined adds a LEN check on top of the empty-string test. Both read the same XML
            // node for this field id.
            if (_type == 7)
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND LEN(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max))) > 0", _fieldId);
            // Undefined compares the cast node text with an empty string.
            if (_type == 8)
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            // Like Filter, types 1 to 6 with no value produce no SQL condition.
            if (string.IsNullOrEmpty(_value)) return string.Empty;
            // Single quotes are doubled so the value stays inside the SQL string literal, e.g.
            // O'Neil becomes O''Neil.
            var value = _value.Replace("'", "''");
            switch (_type)
            {
                case 1:
                    // % and _ in the value are not escaped, so they act as LIKE wildcards.
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) LIKE '%{0}%'", value, _fieldId);
                // NOT LIKE keeps rows whose field text does not contain the value anywhere.
                case 2:
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) NOT LIKE '%{0}%'", value, _fieldId);
                case 3:
                    // This is an exact match on the field text, after the quotes have been
                    // doubled.
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = '{0}'", value, _fieldId);
                case 4:
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) <> '{0}'", value, _fieldId);
                // Starts-with puts the wildcard only after the value, e.g. "abc%", and ends-with
                // in case 6 puts it only before.
                case 5:
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) LIKE '{0}%'", value, _fieldId);
                case 6:
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) LIKE '%{0}'", value, _fieldId);
            }

            // Types outside 1 to 8 give an empty condition.
            return string.Empty;
        }
    }

}
