/*
 * Filters asset-link entities by a set of asset ids that may sit on either side of the link. Init
 * reads a condition type and a comma-separated id list from the request. Filter then turns them
 * into a Dynamic LINQ predicate, ToSQLString into a T-SQL fragment over [t0], Render into the HTML
 * select pair, and ToString into the query-string pairs that Init reads back. Type 1 keeps links
 * that touch one of the ids, type 2 keeps links that touch none of them, and 0 leaves the query
 * unchanged.
 */
namespace AlraNix.Common.Filter
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Text;
    using AlraNix.Web.Toolkit;

    public class AssetLinkFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
    {
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// Option labels in display order; each label's position plus one is the type code it
        /// posts, so the first posts 1 and the second posts 2.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в") };
        /// <summary>
        /// Id list as posted in the flt field, already HTML-encoded by Init; it stays null until
        /// Init finds the key.
        /// </summary>
        private string _value;
        private readonly string _autoCompleteUrl;
        private readonly string _selectUrl;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly IQueryable _dictionary;
        /// <summary>
        /// Condition type from the ftt field; the default 0 means no condition.
        /// </summary>
        private int _type;

        public string Column
        {
            get => _column;
            set => _column = value;
        }

        /// <summary>
        /// Needs both a type and a non-empty id list, the same test that opens Filter.
        /// </summary>
        public bool Active => _type > 0
                              && !string.IsNullOrEmpty(_value);

        /// <summary>
        /// Создание условия с типом выбора
        /// </summary>
        public AssetLinkFilterCondition(string column, string caption, IQueryable dictionary, string acurl, string selurl)
            : this(column, caption, dictionary, acurl, selurl, "Id", "NameWithInventoryNumber")
        {
        }

        /// <summary>
        /// Создание условия с типом выбора
        /// </summary>
        public AssetLinkFilterCondition(string column, string caption, IQueryable dictionary, string acurl, string selurl, string valuefield, string displayfield)
        {
            // No classes reach the base class from either constructor, so IsAdditional is always
            // false for this condition.
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            _autoCompleteUrl = acurl;
            _selectUrl = selurl;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        /// <summary>
        /// Вернуть считанный список, удовлетворяющий данному условию фильтрации
        /// </summary>
        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            // Without a type or an id list the query is returned as given.
            if (_type < 1 || string.IsNullOrEmpty(_value))
            {
                return list;
            }

            // A string that yields no ids also leaves the query unchanged, rather than building an
            // empty predicate.
            int[] ids = Common.Helpers.RequestHelper.GetIdsFromString(_value);
            if (ids == null || ids.Length == 0)
            {
                return list;
            }

            // One parenthesised group per id. For type 1 and ids 3,7 the string is
            // "(FirstAsset.Id==3||SecondAsset.Id==3)||(FirstAsset.Id==7||SecondAsset.Id==7)"; for
            // type 2 it is
            // "(FirstAsset.Id!=3&&SecondAsset.Id!=3)&&(FirstAsset.Id!=7&&SecondAsset.Id!=7)", so a
            // link survives only when neither side is a listed id.
            StringBuilder sb = new StringBuilder();
            string op = _type == 1 ? "==" : "!=";
            string andor = _type == 1 ? "||" : "&&";
            foreach (int id in ids)
            {
                // The joining operator goes only between groups, never before the first one.
                if (sb.Length > 0)
                {
                    sb.Append(andor);
                }

                sb.Append("(");
                // The property paths are fixed here; the Column value plays no part in this
                // predicate.
                sb.Append("FirstAsset.Id").Append(op).Append(id);
                sb.Append(andor);
                sb.Append("SecondAsset.Id").Append(op).Append(id).Append(")");
            }

            return list.Where(sb.ToString());
        }

        /// <summary>
        /// Вернуть HTML компонент для фильтра
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class=\"filterfield\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            // The empty option with value 0 is the "no condition" choice; the ftt prefix matches
            // the key Init reads.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : string.Empty));
            }

            sb.Append("</select></td>");

            // Ids chosen earlier, used below to mark their options as selected.
            int[] ids = Common.Helpers.RequestHelper.GetIdsFromString(_value);
            // Evaluates the dictionary into a table whose columns are named by the display and
            // value fields.
            DataTable dt = DataBinder.EvalDataSource(_dictionary, _displayField, _valueField);
            // A dictionary of up to ten entries lists all of them as options. A larger one also
            // gets the acurl and selurl attributes, and only the entries already chosen are
            // written; with 50 assets and ids 3,7 just two options appear.
            bool isSmallDict = _dictionary.Count() <= 10;
            string div = _type == 3 || _type == 4 ? "class=\"hidden\"" : string.Empty;
            if (!isSmallDict)
            {
                sb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<td class=\"tdvalue\"><div {4}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\" acurl=\"{2}\" selurl=\"{3}\">",
                    _column,
                    _caption,
                    _autoCompleteUrl,
                    _selectUrl,
                    div);
            }
            else
            {
                sb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
                    _column,
                    _caption,
                    div);
            }

            foreach (DataRow row in dt.Rows)
            {
                int value = Convert.ToInt32(row[_valueField], CultureInfo.InvariantCulture);
                bool selected = ids.Contains(value);
                // In a large dictionary, entries that are not selected are skipped.
                if (!isSmallDict
                    && !selected)
                {
                    continue;
                }

                // The option value comes from the value field, and the text comes from the display
                // field.
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", Convert.ToString(row[_valueField], CultureInfo.InvariantCulture), Convert.ToString(row[_displayField], CultureInfo.InvariantCulture), selected ? "selected=\"true\"" : string.Empty));
            }

            sb.Append("</select></div></td></tr></table></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Сделать инициализацию фильтра, на основании переданных параметров
        /// </summary>
        public void Init(System.Collections.Specialized.NameValueCollection req)
        {
            // The value is HTML-encoded before it is stored, so Filter, ToString and ToSQLString
            // all work on the encoded text.
            _value = req["flt" + _column];
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;

            // A missing or empty type key leaves _type unchanged, and a non-numeric one makes
            // TryParse store 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out _type);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            // Without a type, no pairs are written.
            if (_type <= 0)
            {
                return string.Empty;
            }

            // Writes the same ftt and flt keys that Init reads.
            return string.Format("ftt{0}={1}&flt{0}={2}", _column, _type, _value);
        }

        public string ToSQLString()
        {
            var linkCondition = new StringBuilder();

            // A null id list gives an empty fragment.
            if (_value != null)
            {
                // Each piece goes through Convert.ToInt32, so an empty or non-numeric piece throws
                // FormatException.
                string[] values = _value.Split(',');

                if (values.Length != 0)
                {
                    if (linkCondition.Length <= 0)
                    {
                        linkCondition.Append("(");
                    }

                    foreach (string t in values)
                    {
                        switch (_type)
                        {
                            case 1:
                                {
                                    linkCondition.Append($"([t0].FirstAssetId = '{Convert.ToInt32(t)}' OR [t0].SecondAssetId = '{Convert.ToInt32(t)}')");
                                    linkCondition.Append(" OR ");
                                    break;
                                }

                            case 2:
                                {
                                    linkCondition.Append($"([t0].{_column} <> '{Convert.ToInt32(t)}' AND [t0].SecondAssetId <> '{Convert.ToInt32(t)}')");
                                    linkCondition.Append(" AND ");
                                    break;
                                }

                            // Types 3 and 4 return on the first piece and ignore the id list.
                            case 3:
                                {
                                    return $"([t0].{_column} IS NOT NULL OR [t0].SecondAssetId IS NOT NULL)";
                                }

                            case 4:
                                {
                                    return $"([t0].{_column} IS NULL AND [t0].SecondAssetId IS NULL)";
                                }
                        }
                    }

                    if (linkCondition.Length > 0)
                    {
                        // Drops the trailing separator and closes the outer bracket. For type 1
                        // and "5,8" the result is "(([t0].FirstAssetId = '5' OR [t0].SecondAssetId
                        // = '5') OR ([t0].FirstAssetId = '8' OR [t0].SecondAssetId = '8'))".
                        linkCondition.Remove(linkCondition.Length - 4, 4);
                        linkCondition.Append(")");
                        return linkCondition.ToString();
                    }
                }
            }

            return string.Empty;
        }
    }
}
