/*
 * Narrows a task query by the text of one attribute stored in a given task type's XML data, and
 * renders a condition selector with a text box for it. The four-argument constructor splits a
 * column such as "Field_3_12" into a column name, a task type id and a field id. Init reads the
 * condition type and text from request fields keyed by those three parts, which are the names
 * Render emits. Filter restricts an IQueryable through the data context's attribute function, and
 * ToSQLString builds the matching SQL fragment. Both limit results to tasks of the configured
 * type. Types 1–6 compare text and need a value, while 7 and 8 test whether the attribute is set.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using AlraNix.Domain.Models;
using StringHelper = AlraNix.Common.Helpers.StringHelper;

using AlraNix.Common.Filter;

namespace AlraNix.Domain.Filters
{
    public class XmlStringFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        // Поле по которому фильтруется
        private string _column;

        // Описание
        private readonly string _caption;

        // Значение фильтра
        private string _value;

        // Тип фильтра
        private int _type;

        /// <summary>
        /// Attribute id, taken from the third underscore-separated segment of the column.
        /// </summary>
        private int _fieldId;

        /// <summary>
        /// Task type the attribute belongs to. Every condition also requires a task's TypeId to
        /// equal this value.
        /// </summary>
        private int _taskTypeId;

        private readonly AlraNixDataContext _dc;

        public string DataColumn { get; set; }

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        /// <summary>
        /// Активность фильтра
        /// </summary>
        public bool Active
        {
            // Types 7 and 8 need no value, so they are active even while the value is empty.
            get { return _type == 7 || _type == 8 || (_type > 0 && !string.IsNullOrEmpty(_value)); }
        }

        /// <summary>
        /// Delegates with an empty CSS class string.
        /// </summary>
        public XmlStringFilterCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "")
        {
        }

        /// <summary>
        /// Возможные типы условий фильтра
        /// </summary>
        readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Contains", "содержит"),
                                     ResourceHelper.GeneralResource("Filter", "NotContains", "не содержит"),
                                     ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                     ResourceHelper.GeneralResource("Filter", "NotEqual", "не равно"),
                                     ResourceHelper.GeneralResource("Filter", "StartsWith", "начинается с"),
                                     ResourceHelper.GeneralResource("Filter", "EndsWith", "заканчивается на"),
                                     ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                     ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
                                   };

        /// <summary>
        /// The column needs at least two underscores, because ParseInitialData reads columns[1] and
        /// columns[2].
        /// </summary>
        public XmlStringFilterCondition(AlraNixDataContext dc, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;
            ParseInitialData(column);
        }

        /// <summary>
        /// This overload does not call ParseInitialData. _taskTypeId and _fieldId stay 0, and
        /// _column is kept exactly as passed.
        /// </summary>
        public XmlStringFilterCondition(AlraNixDataContext dc, string data, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            DataColumn = data;
            _dc = dc;
        }

        /// <summary>
        /// Инициализировать фильтр из запроса
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // The request key joins column, task type id and field id, for example
            // "fltField_3_12", matching the input name Render writes.
            _value = req["flt" + _column + "_" + _taskTypeId + "_" + _fieldId];
            // The value is kept HTML-encoded, so Filter and ToSQLString compare the encoded text;
            // "a&b" is matched as "a&amp;b".
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;

            // An absent type field leaves _type unchanged, and non-numeric text sets it to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId]))
                Int32.TryParse(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId], out _type);
        }

        /// <summary>
        /// Группа
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Формирование из строки
        /// </summary>
        private void ParseInitialData(string str)
        {
            // "Field_3_12" gives column "Field", task type 3 and field 12. A non-numeric segment
            // parses to 0.
            string[] columns = str.Split('_');
            _column = columns[0];
            Int32.TryParse(columns[1], out _taskTypeId);
            Int32.TryParse(columns[2], out _fieldId);
        }

        /// <summary>
        /// Применить фильтр к списку
        /// </summary>
        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            // Tasks of other types are dropped even for the presence tests, because the TypeId
            // check sits in the same Where.
            if (_type == 7)
            {
                return list.Select(task => new { task, par = _dc.uf_GetTaskAttribute(task.Id, task.TypeId, _taskTypeId, _fieldId, null) }).Where(h => h.task.TypeId == _taskTypeId && h.par != null && h.par != "").Select(h => h.task);
            }
            if (_type == 8)
            {
                return list.Select(task => new { task, par = _dc.uf_GetTaskAttribute(task.Id, task.TypeId, _taskTypeId, _fieldId, null) }).Where(h => h.task.TypeId == _taskTypeId && (h.par == null || h.par == "")).Select(h => h.task);
            }
            // Types 1–6 with an empty value, and any type outside 1–8, leave the query as it is.
            if (string.IsNullOrEmpty(_value))
                return list;
            switch (_type)
            {
                case 1:
                    {
                        // Only cases 1 and 2 lower-case both sides. Cases 3–6 pass the attribute
                        // and value to the provider as given.
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetTaskAttribute(l.Id, l.TypeId, _taskTypeId, _fieldId, null).ToLower().Contains(_value.ToLower()));
                    }
                case 2:
                    {
                        return list.Where(l => l.TypeId == _taskTypeId && !_dc.uf_GetTaskAttribute(l.Id, l.TypeId, _taskTypeId, _fieldId, null).ToLower().Contains(_value.ToLower()));
                    }
                case 3:
                    {
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetTaskAttribute(l.Id, l.TypeId, _taskTypeId, _fieldId, null) == _value);
                    }

                case 4:
                    {
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetTaskAttribute(l.Id, l.TypeId, _taskTypeId, _fieldId, null) != _value);
                    }

                case 5:
                    {
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetTaskAttribute(l.Id, l.TypeId, _taskTypeId, _fieldId, null).StartsWith(_value));
                    }
                case 6:
                    {
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetTaskAttribute(l.Id, l.TypeId, _taskTypeId, _fieldId, null).EndsWith(_value));
                    }
                default:
                    {
                        return list;
                    }
            }
        }

        /// <summary>
        /// Формирование HTML контрола
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            // The label's for attribute points at the text input id built from the same three
            // parts.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<div class=""filterfield {4}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt{0}_{2}_{3}"">{1}</label></td>", _column, _caption, _taskTypeId, _fieldId, _classes));
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype ftttext"" id=""ftt{0}_{1}_{2}"" name=""ftt{0}_{1}_{2}""><option value=""0"" />", _column, _taskTypeId, _fieldId));

            for (int i = 0; i < _types.Length; i++)
            {
                // Option values run from 1 to 8 in the order of _types, which is the numbering
                // Filter and ToSQLString switch on.
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }
            sb.Append("</select></td>");

            // The stored value is already HTML-encoded by Init, so it is written into the
            // attribute as is. The box is hidden for types 7 and 8.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<td class=""tdvalue""><input type=""text"" class=""form-control flttext {2}"" id=""flt{0}_{3}_{4}"" name=""flt{0}_{3}_{4}"" value=""{1}""/></td></tr></table></div>", _column, _value, _type == 7 || _type == 8 ? "hidden" : "", _taskTypeId, _fieldId));

            return sb.ToString();
        }

        public override string ToString()
        {
            // The value is HTML-decoded and then URL-encoded, so an input of "a&b", stored as
            // "a&amp;b", is written out as "a%26b".
            return _type > 0 ? string.Format("ftt{0}_{3}_{4}={1}&flt{0}_{3}_{4}={2}", _column, _type, System.Web.HttpUtility.UrlEncode(System.Web.HttpUtility.HtmlDecode(_value)), _taskTypeId, _fieldId) : string.Empty;
        }

        public string ToSQLString()
        {
            if (_type == 7)
            {
                // Type 7 requires a non-empty field text by two tests, the != '' comparison and a
                // positive LEN.
                return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND LEN(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max))) > 0", _taskTypeId, _fieldId);
            }
            if (_type == 8)
            {
                return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) = ''", _taskTypeId, _fieldId);
            }
            if (string.IsNullOrEmpty(_value))
                return string.Empty;

            // Single quotes are doubled for the SQL string literal, so "O'Brien" becomes
            // "O''Brien".
            var value = _value.Replace("'", "''");

            switch (_type)
            {
                case 1:
                    {
                        // Contains maps to LIKE with % on both sides. StartsWith and EndsWith
                        // below put % only after or only before the value.
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) LIKE '%{1}%'", _taskTypeId, value, _fieldId);
                    }
                case 2:
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) NOT LIKE '%{1}%'", _taskTypeId, value, _fieldId);
                    }
                case 3:
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) = '{1}'", _taskTypeId, value, _fieldId);
                    }

                case 4:
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) <> '{1}'", _taskTypeId, value, _fieldId);
                    }
                case 5:
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) LIKE '{1}%'", _taskTypeId, value, _fieldId);
                    }
                case 6:
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) LIKE '%{1}'", _taskTypeId, value, _fieldId);
                    }
                default:
                    // Unknown types produce an empty fragment, which adds no restriction, just as
                    // Filter returns the list unchanged.
                    return string.Empty;
            }
        }
    }
}
