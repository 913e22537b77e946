using System;
using System.Collections.Generic;
using System.Xml;
using AlraNix.Common.Helpers;

namespace AlraNix.Common
{
    /// <summary>
    /// Класс с информацией о колонке.
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// Comparison for List.Sort by Position. The subtraction can overflow if positions are near
        /// the int limits.
        /// </summary>
        public static int CompareColumns(ColumnInfo x, ColumnInfo y)
        {
            return x.Position - y.Position;
        }

        /// <summary>
        /// Формат значения. Значение подставляется вместо {0}.
        /// </summary>
        public string ValueFormat { get; set; }
        /// <summary>
        /// Формат заголовка.
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// Следует ли загружать значение при каждом запросе.
        /// </summary>
        public bool LoadAlways { get; set; }
        /// <summary>
        /// Позиция колонки в таблице.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Идентификатор. Исходя из идентификатора определяется к какому свойству сущности следует 
        /// обращаться, чтобы получить значение для колонки.
        /// Например, если идентификатор "Name", у объекта следует обращаться к свойству Name.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Заголовок колонки.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Идентификатор SQL.
        /// </summary>
        public string SelectExpression { get; set; }
        /// <summary>
        /// Следует ли скрывать колонку в таблице.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// The expression is stored as given; the two-argument overload reuses the id as the select
        /// expression.
        /// </summary>
        public ColumnInfo(string id, string title, string expression)
        {
            Id = id;
            Title = title;
            SelectExpression = expression;
        }
        /// <summary>
        /// Конструктор. Необходимо указать и остальные свойства.
        /// </summary>
        /// <param name="id">Идентификатор.</param>
        /// <param name="title">Название.</param>
        public ColumnInfo(string id, string title) : this(id, title, id)
        {
        }

        /// <summary>
        /// Конструктор из узла Xml.
        /// </summary>
        /// <param name="node">Сериализованная XmlElement колонка.</param>
        public ColumnInfo(System.Xml.XmlElement node)
        {
            // The id is required; title and select default to the id when their nodes are absent.
            if (string.IsNullOrEmpty(XmlUtils.AttributeValue(node, "id")))
                throw new ArgumentException("Атрибут Id для колонки является обязательным.");

            Id = XmlUtils.AttributeValue(node, "id");
            Title = XmlUtils.NodeValue(node, "title", Id);
            SelectExpression = XmlUtils.NodeValue(node, "select", Id);
            // Only the presence of the attribute counts, so load-always="false" still sets
            // LoadAlways.
            if (node.Attributes["load-always"] != null)
                LoadAlways = true;
            ValueFormat = XmlUtils.NodeValue(node, "value-format");
            Format = XmlUtils.NodeValue(node, "format");
        }

        /// <summary>
        /// Добавление информации о колонке в Xml (при отправке ответа клиентской стороне).
        /// </summary>
        /// <param name="header">Xml Заголовка куда добавляется сериализованная колонка.</param>
        public void AppendHeaderXml(XmlElement header)
        {
            var column = XmlUtils.AppendElement(header, "column");
            XmlUtils.AppendAttribute(column, "id", Id);
            if (Hidden)
                XmlUtils.AppendAttribute(column, "hidden", true);
            XmlUtils.AppendAttribute(column, "position", Position);
            XmlUtils.AppendElement(column, "title", Title);
        }

        /// <summary>
        /// Получение значения для колонки из сущности.
        /// </summary>
        /// <param name="entity">Сущность.</param>
        /// <returns>Значение в виде строки.</returns>
        public string GetValue(object entity)
        {
            // Throws if the entity has no public property named Id.
            var value = entity.GetType().GetProperty(Id).GetValue(entity, null);
            if (value == null)
                return string.Empty;
            if (string.IsNullOrEmpty(ValueFormat)) return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            // The value replaces {0} in ValueFormat, formatted with the invariant culture so
            // numbers and dates do not depend on the server locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, ValueFormat, value);
        }
    }

    /// <summary>
    /// Общие настройки системы
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Чтение параметров из БД
        /// </summary>
        public static Dictionary<string, string> DBSettings
        {
            get
            {
                // Settings are cached per database, keyed by "dbsettings" plus the name from the
                // request header. When nothing is cached, an empty dictionary is returned, not
                // null.
                return AlraNix.Helpers.AppServicesHelper.Application != null && AlraNix.Helpers.AppServicesHelper.Application.ContainsKey("dbsettings" + AlraNix.Helpers.AppServicesHelper.GetDbNameFromXHeader())
                    ? (AlraNix.Helpers.AppServicesHelper.Application["dbsettings" + AlraNix.Helpers.AppServicesHelper.GetDbNameFromXHeader()] as Dictionary<string, string>)
                    : new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Получение параметра из БД
        /// </summary>
        public static String GetFromDatabase(string key)
        {
            // A missing key gives an empty string, so callers cannot tell absent from empty.
            return DBSettings != null && DBSettings.ContainsKey(key) ? DBSettings[key] : String.Empty;
        }

        /// <summary>
        /// Получение параметра из Web.config
        /// </summary>
        public static String GetFromWebConfig(string key)
        {
            // Returns an empty string when the cache, the "configsettings" entry or the key is
            // missing, or when the entry is not a string dictionary.
            return AlraNix.Helpers.AppServicesHelper.Application != null && AlraNix.Helpers.AppServicesHelper.Application.ContainsKey("configsettings")
                ? AlraNix.Helpers.AppServicesHelper.Application["configsettings"] is Dictionary<string, string> configNameValueCollection && configNameValueCollection.ContainsKey(key)
                    ? configNameValueCollection[key]
                    : String.Empty
                : String.Empty;
        }
    }

    /// <summary>
    /// Данные для шаблона страницы/контрола
    /// </summary>
    public class ViewData : System.Collections.Hashtable
    {
        protected List<Exception> _Exceptions;
        public List<Exception> Exceptions
        {
            get { return _Exceptions; }
            set { _Exceptions = value; }
        }

        public ViewData()
        {
            _Exceptions = new List<Exception>();
        }

        /// <summary>
        /// Получить параметр из настроек
        /// </summary>
        /// <returns>Значение параметра</returns>
        public string GetSetting(string key)
        {
            return Settings.GetFromDatabase(key);
        }

        /// <summary>
        /// Получить параметр из конфига
        /// </summary>
        /// <returns>Значение параметра</returns>
        public string GetConfig(string key)
        {
            return Settings.GetFromWebConfig(key);
        }

        /// <summary>
        /// Проверить параметр в модели
        /// </summary>
        /// <returns>Значение параметра</returns>
        public bool Contains(string key)
        {
            return ContainsKey(key);
        }
    }
}
