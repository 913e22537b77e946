/*
 * Yes/no filter over one boolean column. Init reads the type from the ftt key under the column's
 * safe name. Filter applies that type to an IQueryable through Dynamic LINQ, ToSQLString turns it
 * into a T-SQL fragment, Render draws the select, and ToString writes the query-string pair back.
 * Type 1 keeps true rows, type 2 keeps false and null rows, and 0 applies nothing.
 */
namespace AlraNix.Common.Filter
{
    using System.Globalization;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Text;
    using AlraNix.Web.Toolkit;

    public class BoolFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
    {
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// The first label posts type 1 and the second posts type 2; the position plus one is the
        /// code.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };
        private int _type;

        /// <summary>
        /// Название колонки, по которой осуществляется фильтрация
        /// </summary>
        public string Column
        {
            get => _column;
            set => _column = value;
        }

        /// <summary>
        /// Any positive type counts as active.
        /// </summary>
        public bool Active => _type > 0;

        /// <summary>
        /// A dotted path such as "Owner.IsActive" becomes "Owner_IsActive" for HTML ids and query
        /// keys, while Filter and ToSQLString keep the dotted _column.
        /// </summary>
        public string SafeColumn => _column.Replace('.', '_');

        /// <summary>
        /// Создание условия по логическому типу (да, нет, без условий)
        /// </summary>
        public BoolFilterCondition(string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
        }

        /// <summary>
        /// Создание условия по логическому типу (да, нет, без условий)
        /// </summary>
        public BoolFilterCondition(string column, string caption)
            : this(column, caption, string.Empty)
        {
        }

        /// <summary>
        /// Сделать инициализацию фильтра, на основании переданных параметров
        /// </summary>
        public void Init(System.Collections.Specialized.NameValueCollection req)
        {
            // Init reads the safe name, which is the same key that ToString writes to the query string.
            if (!string.IsNullOrEmpty(req["ftt" + SafeColumn]))
            {
                // A non-numeric value makes TryParse store 0, which clears the condition.
                int.TryParse(req["ftt" + SafeColumn], out _type);
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Вернуть считанный список, удовлетворяющий данному условию фильтрации
        /// </summary>
        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            switch (_type)
            {
                case 1:
                    // Dynamic LINQ reads the column path from the string, so a dotted path reaches
                    // a related entity's property.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == true", _column));
                case 2:
                    // Null counts as "no", the same as ISNULL does in ToSQLString.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == false || {0} == null", _column));
                default:
                    return list;
            }
        }

        /// <summary>
        /// Вернуть HTML компонент для фильтра
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            // _classes is written into the class attribute, so the "additional" marker also
            // becomes a CSS class.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}</label></td>", SafeColumn, _caption, _classes));
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", SafeColumn));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : string.Empty));
            }

            // The value cell stays empty because the type alone carries the condition.
            sb.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return sb.ToString();
        }

        public override string ToString()
        {
            if (_type > 0)
            {
                // Written under the safe name so that Init finds it again.
                return string.Format("ftt{0}={1}", SafeColumn, _type);
            }

            return string.Empty;
        }

        public string ToSQLString()
        {
            switch (_type)
            {
                case 1:
                    // ISNULL maps NULL to 0, so type 1 matches only 1, and type 2 matches both 0
                    // and NULL.
                    return string.Format("ISNULL({0},0)=1", _column);
                case 2:
                    return string.Format("ISNULL({0},0)=0", _column);
                default:
                    return string.Empty;
            }
        }
    }
}
