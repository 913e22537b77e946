using System;
using System.Linq;
using System.Xml;

namespace AlraNix.Common.Table
{
    /// <summary>
    /// Класс, описывающий структуру колонки
    /// </summary>
    public class Column
    {
        #region Properties

        /// <summary>
        /// Название группы
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Идентификатор колонки
        /// </summary>
        public string Id { get; set; }

        public string[] Relations { get; set; }

        /// <summary>
        /// Сокращенное название колонки
        /// </summary>
        public string ShortTitle { get; set; }

        /// <summary>
        /// Полное название колонки
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Формат отображения
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Формат отображения для Excel
        /// </summary>
        public string ExcelFormat { get; set; }

        /// <summary>
        /// Ширина колонки для Excel
        /// </summary>
        private int? _excelWidth;

        public int ExcelWidth
        {
            get
            {
                if (_excelWidth == null)
                    return 0;

                return (int)_excelWidth;
            }
            set
            {
                _excelWidth = value;
            }
        }

        /// <summary>
        /// Тип для ячеек Excel
        /// </summary>
        private string _excelDataType;

        public string ExcelDataType
        {
            get
            {
                if (string.IsNullOrEmpty(_excelDataType))
                    return "string";

                return _excelDataType;
            }
            set
            {
                _excelDataType = value;
            }
        }

        /// <summary>
        /// Идентификатор колонки
        /// </summary>
        public string TdId { get; set; }

        /// <summary>
        /// Ширина колонки
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Ширина в пикселах
        /// </summary>
        public int? PixelWidth { get; set; }

        /// <summary>
        /// Минимальная ширина колонки
        /// </summary>
        public int? MinWidth { get; set; }

        /// <summary>
        /// Можно ли заменять в записях \n на тег BR (только для колонок типа String)
        /// </summary>
        public bool IsReplaceHtml { get; set; }

        /// <summary>
        /// Класс заголовка
        /// </summary>
        public string HeaderClass { get; set; }

        /// <summary>
        /// Формат заголовка
        /// </summary>
        public string HeaderFormat { get; set; }

        /// <summary>
        /// Формат для заголовка
        /// </summary>
        public string BeforeTitleFormat { get; set; }

        /// <summary>
        /// Тип колонки
        /// </summary>
        public ColumnType Type { get; set; }

        /// <summary>
        /// Признак, что колонка дополнительная
        /// </summary>
        public bool IsAdditional { get; set; }

        /// <summary>
        /// Класс колонки
        /// </summary>
        public string CssClass { get; set; }

        /// <summary>
        /// Указывает, можно ли по данной колонке вести сортировку
        /// </summary>
        public bool Sortable
        {
            get
            {
                return (!string.IsNullOrEmpty(SortAlias));
            }
        }

        /// <summary>
        /// Алиас по которому идёт сортировка
        /// </summary>
        public string SortAlias { get; set; }

        /// <summary>
        /// Направление сортировки по колонке
        /// </summary>
        public SortDirection SortDirection { get; set; }

        /// <summary>
        /// Направление сортировки по умолчанию
        /// </summary>
        public SortDirection DefaultSortDirection { get; set; }

        /// <summary>
        /// Показывать или нет колонку
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Является ли колонка системной (скрытой)
        /// </summary>
        private bool _isSystem;

        /// <summary>
        /// Marking a column as system also hides it; clearing the flag does not make it visible
        /// again.
        /// </summary>
        public bool IsSystem
        {
            get
            {
                return _isSystem;
            }
            set
            {
                if (value)
                    Visible = false;

                _isSystem = value;
            }
        }

        public bool CountTotal { get; set; }

        /// <summary>
        /// Порядок в таблице
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Порядок для вывода в выпадающем списке для настроек (можно свернуть предварительно сгруппировав)
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// Ссылка для колонки
        /// </summary>
        private string _link;

        /// <summary>
        /// A non-empty link turns IsLink on; clearing the link leaves IsLink unchanged.
        /// </summary>
        public string Link
        {
            get
            {
                return _link;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    IsLink = true;

                _link = value;
            }
        }

        /// <summary>
        /// Является ли в колонка ссылочной
        /// </summary>
        public bool IsLink { get; set; }

        /// <summary>
        /// Выражение для сортировки
        /// </summary>
        public string SortExpression
        {
            get
            {
                if (!Sortable)
                    return "";

                // The direction is reversed on purpose: a column currently sorted ascending yields
                // "desc", so the expression toggles the sort. For "Name" ascending it gives "Name
                // desc".
                var direction = SortDirection == SortDirection.Ascending ? "desc" : "asc";
                return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", SortAlias, direction);
            }
        }

        public bool Unremovable { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public Column()
        {
            Visible = true;
            // Int32.MaxValue places columns without an explicit order after all ordered ones.
            Order = Int32.MaxValue;
            SortOrder = Int32.MaxValue;
            PixelWidth = null;
            Type = ColumnType.Column;
        }

        /// <summary>
        /// Конструктор колонки
        /// </summary>
        /// <param name="alias">Псевдоним</param>
        /// <param name="title">Название колонки</param>
        /// <param name="format">Формат</param>
        /// <param name="width">Ширина</param>
        public Column(string alias, string title, string format, int width)
            : this()
        {
            Id = alias;
            Title = title;
            ShortTitle = title;
            Format = format;

            // Spaces are removed from the alias to form SortAlias, so "Due Date" sorts by
            // "DueDate".
            if (!String.IsNullOrWhiteSpace(alias))
                SortAlias = alias.Replace(" ", String.Empty);

            Visible = true;
            Width = width;
        }

        public Column(string alias, string title, int width)
            : this(alias, title, "{@" + alias + "}", width)
        {
        }

        public Column(string alias, string title)
            : this(alias, title, 0)
        {
        }

        #endregion Constructors

        /// <summary>
        /// Инициализация свойст колонки из XML
        /// </summary>
        /// <param name="xe">XmlElement для инициализации</param>
        public void InitFromXml(XmlElement xe)
        {
            if (xe.HasAttribute("id"))
                Id = xe.GetAttribute("id");

            var shortTitle = xe.GetAttribute("short-title");
            var title = xe.GetAttribute("title");

            // A value starting with "#" is taken as a resource key and replaced with the general
            // resource text.
            if (xe.HasAttribute("short-title"))
                ShortTitle = shortTitle.StartsWith("#") ? ResourceHelper.GeneralResource(shortTitle.TrimStart('#')) : shortTitle;

            if (xe.HasAttribute("title"))
                Title = title.StartsWith("#") ? ResourceHelper.GeneralResource(title.TrimStart('#')) : title;

            if (xe.HasAttribute("td-id"))
                TdId = xe.GetAttribute("td-id");

            if (xe.HasAttribute("group"))
                GroupName = xe.GetAttribute("group");

            if (xe.HasAttribute("min-width"))
                MinWidth = Convert.ToInt32(xe.GetAttribute("min-width"), System.Globalization.CultureInfo.InvariantCulture);

            if (xe.HasAttribute("width"))
                Width = Convert.ToInt32(xe.GetAttribute("width"), System.Globalization.CultureInfo.InvariantCulture);

            if (xe.HasAttribute("sort-alias"))
                SortAlias = xe.GetAttribute("sort-alias");

            if (xe.HasAttribute("css-class"))
                CssClass = xe.GetAttribute("css-class");

            // Flag attributes work by presence alone, so total="false" still sets the flag.
            if (xe.HasAttribute("total"))
                CountTotal = true;

            if (xe.HasAttribute("hidden"))
                Visible = false;

            // This runs after "hidden", and setting IsSystem also forces Visible to false.
            if (xe.HasAttribute("system"))
                IsSystem = true;

            if (xe.HasAttribute("additional"))
                IsAdditional = true;

            if (xe.HasAttribute("islink"))
                IsLink = true;

            if (xe.HasAttribute("replace-br"))
                IsReplaceHtml = true;

            if (xe.HasAttribute("excel-datatype"))
                ExcelDataType = xe.GetAttribute("excel-datatype");

            if (xe.HasAttribute("excel-width"))
                ExcelWidth = Convert.ToInt32(xe.GetAttribute("excel-width"), System.Globalization.CultureInfo.InvariantCulture);

            if (xe.SelectSingleNode("format") != null)
            {
                XmlNode format = xe.SelectSingleNode("format");
                if (format != null)
                    Format = format.InnerText;
            }

            if (xe.SelectSingleNode("excel-format") != null)
            {
                XmlNode format = xe.SelectSingleNode("excel-format");
                if (format != null)
                    ExcelFormat = format.InnerText;
            }

            // Runs after both titles are read, so ShortTitle falls back to Title only when none
            // was given.
            if (!String.IsNullOrEmpty(Title) && String.IsNullOrEmpty(ShortTitle))
                ShortTitle = Title;

            // Entries in the comma-separated list are trimmed; a missing attribute gives an empty
            // array rather than null.
            Relations = xe.HasAttribute("relations") ? xe.GetAttribute("relations").Split(',').Select(x => x.Trim()).ToArray() : new string[] { };

            // The element name is matched exactly as written, "headerFromat".
            if (xe.SelectSingleNode("headerFromat") != null)
            {
                XmlNode headerFormat = xe.SelectSingleNode("headerFromat");
                if (headerFormat != null)
                    HeaderFormat = headerFormat.InnerText;
            }

            if (xe.SelectSingleNode("beforeTitleFormat") != null)
            {
                XmlNode beforeTitleFormat = xe.SelectSingleNode("beforeTitleFormat");
                if (beforeTitleFormat != null)
                    BeforeTitleFormat = beforeTitleFormat.InnerText;
            }

            if (xe.HasAttribute("header-class"))
                HeaderClass = xe.GetAttribute("header-class");

            if (xe.HasAttribute("type"))
            {
                // A type attribute makes the column visible again, overriding an earlier "hidden"
                // or "system".
                Visible = true;
                Type = (ColumnType)Enum.Parse(typeof(ColumnType), xe.GetAttribute("type"), true);
            }

            if (xe.HasAttribute("unremovable"))
                Unremovable = true;
        }
    }
}
