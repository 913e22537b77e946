/*
 * Filters companies by a yes/no custom field and renders a condition select for it as HTML. The
 * constructor splits the column argument into a column prefix and a numeric field id, and Init
 * reads the chosen code from the request. Filter, ToString and ToSQLString then turn that code
 * into a query condition, a query-string fragment and SQL text. Code 1 means yes, 2 means no, and
 * 0 means no condition.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq.Dynamic.Core;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    /// <summary>
    /// Фильтр по пользовательскому полю типа да/нет
    /// </summary>
    public class CompanyFieldBoolFilterCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        private string _column;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        private readonly string _caption;
        private int _type;
        private int _fieldId;

        public bool Active
        {
            get { return _type > 0; }
        }

        /// <summary>
        /// Column text with dots replaced by underscores. Render uses it in element ids and names
        /// and in the label's for attribute.
        /// </summary>
        public string SafeColumn
        {
            get { return _column.Replace('.', '_'); }
        }

        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// Render gives entry i the option value i+1, so 1 is Yes and 2 is No.
        /// </summary>
        readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };

        public CompanyFieldBoolFilterCondition(AlraNixDataContext dc, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            // Replaces _column with the part before the first underscore and sets _fieldId from
            // the part after it. Without an underscore, list[1] throws.
            ParseInitialData(column);
            _dc = dc;
        }

        public CompanyFieldBoolFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
        { }

        public void Init(NameValueCollection req)
        {
            // An absent or empty key keeps _type. Non-numeric text sets it to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId]))
            {
                int.TryParse(req["ftt" + _column + "_" + _fieldId], out _type);
            }
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            string[] list = str.Split('_');
            _column = list[0];
            int.TryParse(list[1], out _fieldId);
        }

        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // Yes and No each need a CompanyFieldValues row for the field with that BitValue. A
            // company without such a row, or with a null BitValue, matches neither.
            switch (_type)
            {
                case 1:
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue == true));
                case 2:
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue == false));
            }
            return list;
        }

        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                  "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}_{2}\">{1}</label></td>", SafeColumn, _caption, _fieldId, _classes));
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\">", SafeColumn, _fieldId));
            sb.Append("<option value=\"0\" />");
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == i + 1 ? " selected" : "")));
            }
            // The value cell stays empty because the condition code alone carries the answer.
            sb.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return sb.ToString();
        }

        public override string ToString()
        {
            // Type 2 on column Data with field 12 gives "fttData_12=2".
            return (_type > 0) ? string.Format("ftt{0}_{2}={1}", _column, _type, _fieldId) : string.Empty;
        }

        public string ToSQLString()
        {
            // The SQL form tests only whether the XML field's text is empty: Yes is any non-empty
            // text and No is empty text, and the text itself is not compared.
            switch (_type)
            {
                case 1:
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
                case 2:
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }
            return string.Empty;
        }
    }
}
