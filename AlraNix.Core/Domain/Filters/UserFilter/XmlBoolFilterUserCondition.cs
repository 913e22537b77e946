/*
 * Filters users by whether a numbered field in their user data has a non-empty value, using a
 * blank/Yes/No choice. The constructor splits a column string such as "Extra_7" into a column name
 * and a field id. Init reads the choice from "ftt{column}_{id}", and Filter calls the data
 * context's uf_GetUserDataAttribute for each user inside the query. ToSQLString gives an
 * equivalent raw predicate over the XML Data column, while Render and ToString write the choice
 * out as HTML and as a request pair.
 */
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.UserFilter
{
    public class XmlBoolFilterUserCondition : BaseFilterCondition, IFilterCondition<User>
    {
        private string _column;
        private readonly string _caption;
        private int _type;
        private int _fieldId;
        public string Column { get { return _column; } set { _column = value; } }
        public bool Active { get { return _type > 0; } }
        /// <summary>
        /// Render uses this in element ids and names; Init and ToString use the raw _column.
        /// </summary>
        public string SafeColumn { get { return _column.Replace('.', '_'); } }
        private readonly string[] _types = new [] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };
        private readonly AlraNixDataContext _dc;

        public XmlBoolFilterUserCondition(AlraNixDataContext dc, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            // This overwrites the _column assigned just above, keeping only the part before the
            // first underscore.
            ParseInitialData(column);
            // Only Filter uses the data context.
            _dc = dc;
        }

        public XmlBoolFilterUserCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "")
        {
        }

        public void Init(NameValueCollection req)
        {
            // The key joins the column and the field id; for example, column "Extra" and field 7
            // give "fttExtra_7". A value that does not parse sets _type to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId.ToString()]))
            {
                int.TryParse(req["ftt" + _column + "_" + _fieldId.ToString()], out _type);
            }
        }
        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // Only the first two parts are read. For example, "Extra_7" gives _column "Extra" and
            // _fieldId 7, while a second part that is not an integer leaves _fieldId at 0.
            var arr = str.Split('_');
            _column = arr[0];
            int.TryParse(arr[1], out _fieldId);
        }

        public IQueryable<User> Filter(IQueryable<User> list)
        {
            switch (_type)
            {
                case 1:
                    // Pairs each user with its attribute value so that Where can test it, then
                    // projects back to the user; case 1 keeps non-null, non-empty values.
                    return list.Select(x => new
                    {
                        user = x,
                        attribute = _dc.uf_GetUserDataAttribute(x.Id, _fieldId),
                    }).Where(x => x.attribute != null && x.attribute != "").Select(x => x.user);
                case 2:
                    // Complement of case 1: keeps users whose attribute is null or an empty
                    // string.
                    return list.Select(x => new
                    {
                        user = x,
                        attribute = _dc.uf_GetUserDataAttribute(x.Id, _fieldId),
                    }).Where(x => x.attribute == null || x.attribute == "").Select(x => x.user);
            }

            // A value of 0 or any other unhandled value leaves the query unchanged.
            return list;
        }
        public string Render()
        {
            var result = new StringBuilder();
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}_{2}\">{1}</label></td>", SafeColumn, _caption, _fieldId, _classes));
                // The option with value 0 is the blank "no filter" choice.
                result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />", SafeColumn, _fieldId));
                for (int i = 0;i<_types.Length;i++)
                {
                    result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i+1, _types[i], _type == (i + 1) ? " selected" : ""));
                }
                result.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return result.ToString();
        }

        public override string ToString()
        {
            if (_type > 0)
            {
                // _fieldId is placeholder {2}, so the output reads like "fttExtra_7=2", matching
                // Init's key.
                return string.Format("ftt{0}_{2}={1}", _column, _type, _fieldId);
            }

            return string.Empty;
        }
        public string ToSQLString()
        {
            switch (_type)
            {
                // Takes the text of the field element whose id attribute equals _fieldId from the
                // Data XML and compares it with an empty string: case 1 tests for non-empty and
                // case 2 for empty.
                case 1: return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) != ''", _fieldId);
                case 2: return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) = ''", _fieldId);
            }

            return string.Empty;
        }
    }
}
