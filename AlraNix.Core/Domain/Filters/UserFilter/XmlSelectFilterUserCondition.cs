/*
 * Filters users by an XML data field whose value is one of a fixed list of texts, the dictionary,
 * chosen by position in a multi-select. Init reads the condition code and the selected positions
 * from request keys built from the column and field id, and Render writes a form with the same
 * keys. Filter and ToSQLString map the positions back to dictionary texts to keep or exclude
 * matching users, or test whether the field is set at all. The type is marked obsolete with error
 * set, so any code that refers to it fails to compile.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.UserFilter
{
	[Obsolete("Switched to Combobox table", true)]
	public class XmlSelectFilterUserCondition : BaseFilterCondition, IFilterCondition<User>
    {
        #region Properties

        private string _column;

        private readonly string _caption;
        /// <summary>
        /// Selected dictionary positions as posted, HTML-encoded by Init; several selections arrive
        /// comma-joined from the NameValueCollection indexer.
        /// </summary>
        private string _value;
        /// <summary>
        /// _dictionary holds the option texts, and a posted id is a position in it. _types entry i
        /// is option value i+1: 1 is in, 2 not in, 3 defined, 4 undefined.
        /// </summary>
        private readonly string[] _dictionary,
                                  _types = new string[]
                                               {
                                                   ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                                                   ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
                                                   ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                                   ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
                                               };

        private int _type;
        private int _fieldId = 0;
        private readonly AlraNixDataContext _dc;

        public string Column
        {
            get { return this._column; }
            set { this._column = value; }
        }

        public bool Active
        {
            // Needs both a code and a selection, so types 3 and 4 count as active only if some
            // value was also posted.
            get { return _type > 0 && !String.IsNullOrEmpty(_value); }
        }

        #endregion Properties

        public XmlSelectFilterUserCondition(AlraNixDataContext dc, string column, string caption,
                                            string[] dictionary)
            : this(dc, column, caption, dictionary, "")
        {
        }

        public XmlSelectFilterUserCondition(AlraNixDataContext dc, string column, string caption,
                                            string[] dictionary, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            // Keeps the text before the first underscore as the column and the number after it as
            // the field id: "Data_7" gives Data and 7.
            ParseInitialData(column);
            _dc = dc;
        }

        #region IFilterCondition<User> Members

        public IQueryable<User> Filter(IQueryable<User> list)
        {
            // Types 3 and 4 treat null and empty text alike as not set.
            if (_type == 3)
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, this._fieldId) != null && _dc.uf_GetUserDataAttribute(l.Id, this._fieldId) != "");

            if (_type == 4)
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, this._fieldId) == null || _dc.uf_GetUserDataAttribute(l.Id, this._fieldId) == "");

            if (_type == 1 && !String.IsNullOrEmpty(_value))
            {
                int[] ids = RequestHelper.GetIdsFromString(_value);
                if (ids != null && ids.Length > 0)
                {
					// Positions map to trimmed dictionary texts, which are compared with the
					// trimmed field value; a position outside the dictionary throws
					// IndexOutOfRangeException.
					var selected = ids.Select(id => _dictionary[id].Trim()).ToList();
					return list.Where(l => selected.Contains(_dc.uf_GetUserDataAttribute(l.Id, this._fieldId).Trim()));
                }
                // A value that parses to no ids leaves the query unchanged.
                return list;
            }

            if (_type == 2 && !String.IsNullOrEmpty(_value))
            {
                int[] ids = RequestHelper.GetIdsFromString(_value);
                if (ids != null && ids.Length > 0)
                {
					var unselected = ids.Select(id => _dictionary[id].Trim()).ToList();
					// A user is dropped when its value equals any selected text.
					return list.Where(l => !unselected.Contains(_dc.uf_GetUserDataAttribute(l.Id, this._fieldId).Trim()));
                }
                return list;
            }

			// Types 1 and 2 with a value have already returned, so with a value this point is
			// reached only for codes above 4. The Dynamic LINQ text then joins comparisons with !=
			// and &&: ids 1 and 2 on column Data give "Data!=1&&Data!=2".
			if (_type < 1 || String.IsNullOrEmpty(_value)) return list;
			int[] idsFilt = RequestHelper.GetIdsFromString(_value);
			if (idsFilt != null && idsFilt.Length > 0)
			{
				var sb = new StringBuilder();
				var oper = (_type == 1) ? "==" : "!=";
				var operBoolean = (_type == 1) ? "||" : "&&";
				foreach (int id in idsFilt)
				{
					if (sb.Length > 0) sb.Append(operBoolean);
					sb.Append(_column).Append(oper).Append(id);
				}
				return list.Where(sb.ToString());
			}
			return list;
		}

		#endregion

		#region IFilterCondition Members

		public string Render()
        {
            StringBuilder res = new StringBuilder();
            res.AppendFormat("<div class=\"filterfield {0}\">",_classes).Append(
                "<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            res.Append(string.Format(CultureInfo.InvariantCulture,
                                     "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />",
                                     _column, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                res.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1,
                                         _types[i], _type == i + 1 ? " selected" : ""));
            }
            res.Append("</select></td>");
            // The posted positions are parsed again so that the matching dictionary options render
            // as selected.
            int[] ids = RequestHelper.GetIdsFromString(_value);
            
            // The value select is hidden for types 3 and 4, which need no selection; its title is
            // the caption with tags removed.
            res.AppendFormat(CultureInfo.InvariantCulture,
                                "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}_{3}\" name=\"flt{0}_{3}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
                                _column, FormatHelper.RemoveTags(_caption), (_type == 3 || _type == 4) ? "class=\"hidden\"" : "", _fieldId);
            // Option values are dictionary positions, which Filter and ToSQLString map back to
            // texts.
            for (int i = 0; i <= _dictionary.Length - 1; i++)
            {
                res.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i, _dictionary[i], (ids != null && ids.Contains(i) ? "selected=\"true\"" : "")));
            }
            res.Append("</select></div></td></tr></table></div>");
            return res.ToString();
        }

        public void Init(NameValueCollection req)
        {
            // The value is replaced on every call and is null when its key is absent; the type
            // keeps its old value if its key is missing or empty.
            _value = req["flt" + _column + "_" + this._fieldId.ToString()];
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
            if (!String.IsNullOrEmpty(req["ftt" + _column + "_" + this._fieldId.ToString()]))
            {
                int.TryParse(req["ftt" + _column + "_" + this._fieldId.ToString()], out _type);
            }
        }

        public string GroupName { get; set; }

        #endregion

        private void ParseInitialData(string str)
        {
            var parts = str.Split('_');
            _column = parts[0];
            int.TryParse(parts[1], out _fieldId);
        }

        #region ToString

        public override string ToString()
        {
            if (_type <= 0) return string.Empty;
            // The keys are the ones Init reads; the value is already HTML-encoded.
            return string.Format("ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type,
                                 _value, _fieldId);
        }

        #endregion

        public string ToSQLString()
        {
            if (_type == 3)
                return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) != ''", _fieldId);
                
            if (_type == 4)
                return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) = ''", _fieldId);
                

            // Codes other than 3 and 4 need a selection, and without one no SQL is produced.
            if (_type < 1 || String.IsNullOrEmpty(_value)) return string.Empty;
            int[] ids = RequestHelper.GetIdsFromString(_value);
            if (ids != null && ids.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                // Type 1 joins equality tests with OR, matching any selected text; other codes
                // join <> tests with AND, so the field must differ from every selected text. With
                // ids 0 and 2 under type 1 the result is (X=dictionary[0] OR X=dictionary[2]),
                // where X is the cast field.
                string oper = (_type == 1) ? "=" : "<>";
                string operBoolean = (_type == 1) ? " OR " : " AND ";
                foreach (int id in ids)
                {
                    sb.Append((sb.Length > 0) ? operBoolean : "(");
                    sb.AppendFormat(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max))", _fieldId).Append(oper).Append(_dictionary[id]);
                }
                sb.Append(")");
                return sb.ToString();
            }
            // A value that parses to no ids gives an empty string.
            return string.Empty;
        }
    }
}
