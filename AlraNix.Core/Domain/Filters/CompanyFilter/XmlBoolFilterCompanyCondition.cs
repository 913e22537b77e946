/*
 * Filters companies by a yes/no custom field identified by a field id. "Yes" (type 1) keeps
 * companies whose stored value for the field is non-empty, and "No" (type 2) keeps those whose
 * value is null or empty. The constructor splits the column argument into a name and a field id,
 * and Init reads the posted type. Filter applies it through the data-context function
 * uf_GetCompanyDataAttribute, and ToSQLString gives the same test against the XML Data column.
 * Render draws only a select with no value input, and ToString writes the type back as one
 * query-string pair.
 */
using System.Collections.Specialized;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using System.Globalization;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    public class XmlBoolFilterCompanyCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        //Id config
        int _fieldId;

		private string _column;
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
		int _type;
		/// <summary>
		/// Option value i + 1 maps to index i, so Yes is type 1 and No is type 2.
		/// </summary>
		readonly string[] _types
			= new[] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };
		readonly AlraNixDataContext _dc;

		public string SafeColumn
		{
			get
			{
				return _column.Replace('.', '_');
			}
		}

        public XmlBoolFilterCompanyCondition(AlraNixDataContext dc, string column, string caption, string classes) : base(classes)
		{
			_column = column;
			_caption = caption;
			ParseInitialData(column);
			_dc = dc;
		}
        public XmlBoolFilterCompanyCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
        {
        }

        public void Init(NameValueCollection req)
		{
			// The key is read with SafeColumn as Render names it, falling back to _column as
			// ToString writes it.
			var key = "ftt" + SafeColumn + "_" + _fieldId.ToString();
			if (string.IsNullOrEmpty(req[key]))
			{
			    key = "ftt" + _column + "_" + _fieldId.ToString();
			}
			if (!string.IsNullOrEmpty(req[key]))
			{
			    int.TryParse(req[key], out _type);
			}
		}
        public string GroupName { get; set; }

        /// <summary>
        /// The column argument must contain an underscore, or parseStrColumn[1] throws. A
        /// non-numeric id leaves _fieldId at 0.
        /// </summary>
        private void ParseInitialData(string str)
		{
			var parseStrColumn = str.Split('_');
			_column = parseStrColumn[0];

			int.TryParse(parseStrColumn[1], out _fieldId);
		}

		public IQueryable<Company> Filter(IQueryable<Company> list)
		{
			switch (_type)
			{
				case 1:
					// The attribute is fetched for each company by a data-context function. Any
					// non-empty text counts as yes, not only a particular true value.
					return from x in list
					       let attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId)
					       where attribute != null && attribute != ""
					       select x;
				// A company with no stored attribute gives null here and so counts as no.
				case 2:
					return from x in list
					       let attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId)
					       where attribute == null || attribute == ""
					       select x;

			}
			// Type 0, or any type other than 1 and 2, leaves the query unfiltered.
			return list;
		}

		public string Render()
		{
			var res = new StringBuilder();

			res.Append(string.Format(CultureInfo.InvariantCulture, @"<div class=""filterfield {3}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt{0}_{2}"">{1}</label></td>", SafeColumn, _caption, _fieldId, _classes));
			res.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype"" id=""ftt{0}_{1}"" name=""ftt{0}_{1}""><option value=""0"" />", SafeColumn, _fieldId));
			for (var i = 0; i < _types.Length; i++)
			{
				res.Append(string.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
			}
			// No value input is emitted because the chosen option alone defines the condition.
			res.Append(@"</select></td><td class=""tdvalue"">&nbsp;</td></tr></table></div>");

			return res.ToString();
		}

		public override string ToString()
		{
		    if (_type > 0)
			{
                // This uses _column rather than SafeColumn, which is why Init also tries the
                // unsanitized key. For example, type 2 on Flag_7 gives fttFlag_7=2.
                return string.Format(@"ftt{0}_{2}={1}", _column, _type, _fieldId); 
		    }
		    return string.Empty;
		}

		public string ToSQLString()
		{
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
