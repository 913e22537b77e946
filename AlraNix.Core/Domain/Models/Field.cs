using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Linq;
#nullable disable

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// A configurable form field with its type, layout, styles and localized name and hint.
    /// </summary>
    public interface IField : INamedEntity, INotifyPropertyChanged
    {
        /// <summary>
        /// Тип поля
        /// </summary>
        int FieldTypeId { get; set; }

        /// <summary>
        /// Контейнер
        /// </summary>
        int? ContainerId { get; set; }

        /// <summary>
        /// Сортировка
        /// </summary>
        string SortOrder { get; set; }

        /// <summary>
        /// Тип поля
        /// </summary>
        [JsonIgnore]
        FieldType FieldType { get; }

        /// <summary>
        /// Параметры в формате РегВыражение;Ошибка выражения;;;Размер
        /// </summary>
        string Parameters { get; set; }


        /// <summary>
        /// CSS-стили для контейнера - Поля контейнера находятся в нем
        /// </summary>
        string BlockStyle { get; set; }


        /// <summary>
        /// CSS-стили для названия поля - тэг label
        /// </summary>
        string LabelStyle { get; set; }


        /// <summary>
        /// Обязательное ли поле
        /// </summary>
        bool IsRequired { get; set; }


        /// <summary>
        /// Не показывать ли название поля
        /// </summary>
        bool HideLabel { get; set; }

        /// <summary>
        /// Подсказка клиенту
        /// </summary>
        string Hint { get; set; }


        /// <summary>
        /// CSS-стили для поля ввода
        /// </summary>
        string InputStyle { get; set; }

        /// <summary>
        /// Удалятель для ajax-запросов
        /// </summary>
        string DeleteURL { get; }


        /// <summary>
        /// Редакторатор для ajax-запросов
        /// </summary>
        string AjaxEditURL { get; }


        /// <summary>
        /// Стили для поля в формате:
        /// 	<style TabIndex="">
        /// 		<BlockStyle></BlockStyle>
        /// 		<LabelStyle></LabelStyle>
        /// 		<InputStyle></InputStyle>
        /// 	</style>
        /// </summary>
        XElement StyleXml { get; set; }

        /// <summary>
        /// Флаг того, что в поле есть какие-либо кастомные стили
        /// </summary>
        bool HasStyle { get; }


        /// <summary>
        /// Localized name in XML form.
        /// </summary>
        XElement NameXml { get; set; }

        /// <summary>
        /// Localized hint in XML form.
        /// </summary>
        XElement HintXml { get; set; }

        /// <summary>
        /// Items of a select field as name and value pairs.
        /// </summary>
        NameValueCollection GetComboboxValues();

        /// <summary>
        /// Select list items; the flag picks whether selectedValue is matched against the value or
        /// the text.
        /// </summary>
        IEnumerable<SelectListItem> GetComboboxValues(string selectedValue, bool compareByValueOrText = true);
    }

    /// <summary>
    /// A field that owns its own list items.
    /// </summary>
    public interface IField<TFieldComboBox> : IField, INamedEntity
        where TFieldComboBox : class, IFieldComboBox
    {
        ICollection<TFieldComboBox> FieldCombBoxs { get; }
    }



    /// <summary>
    /// One item of a field's list; ParentId and Path place it in a tree, and SortOrder orders
    /// siblings.
    /// </summary>
    public interface IFieldComboBox : INamedEntity
    {
        int FieldId { get; set; }

        XElement NameXml { get; set; }

        int SortOrder { get; set; }
        int? ParentId { get; set; }
        string Path { get; set; }
    }
}
