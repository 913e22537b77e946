using AlraNix.API.Domain.Models;
using AlraNix.API.Toolkit.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Xml;

namespace AlraNix.API.Domain.Serializers
{
    /// <summary>
    /// Класс-помощник, для работы с записью свойств сложных объектов в XML-структуру
    /// </summary>
    public static class XmlSerializerHelper
    {
        /// <summary>
        /// Метод записывает св-ва коллекции с учетом ее типа, в XML
        /// </summary>
        /// <typeparam name="T">Тип коллекции</typeparam>
        /// <param name="writer">Объект записи XML-представления</param>
        /// <param name="collection">Коллекция к кот. нужно обратиться</param>
        /// <param name="collectionTagName">Внешний тэг коллекции</param>
        public static void WriteCollectionProperties<T>(XmlDictionaryWriter writer, IEnumerable<object> collection, string collectionTagName)
        {
            // The item tag defaults to the type's name, so ToStatuses items are written as
            // TaskStatusSimpleView elements.
            WriteCollectionProperties<T>(writer, collection, collectionTagName, typeof(T).Name);
        }

        /// <summary>
        /// Метод записывает св-ва коллекции с учетом ее типа, в XML
        /// </summary>
        /// <typeparam name="T">Тип коллекции</typeparam>
        /// <param name="writer">Объект записи XML-представления</param>
        /// <param name="collection">Коллекция к кот. нужно обратиться</param>
        /// <param name="collectionTagName">Внешний тэг коллекции</param>
        /// <param name="collectionItemTagName">Внутренний тэг коллекции</param>
        public static void WriteCollectionProperties<T>(XmlDictionaryWriter writer, IEnumerable<object> collection,
                                                        string collectionTagName, string collectionItemTagName)
        {
            writer.WriteStartElement(collectionTagName);
            // Properties come from T, not from each item's runtime type, so a derived item's extra
            // properties are not written and an item of an unrelated type makes GetValue throw.
            var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var item in collection)
            {
                writer.WriteStartElement(collectionItemTagName);

                foreach (var property in properties)
                {
                    var name = property.Name;
                    var value = property.GetValue(item);
                    writer.WriteElementString(name, value != null ?
                    XmlHelper.SanitizeXmlString(value.ToString()) : String.Empty);
                }

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Метод об. для коллекций экземпляров класса "ExpandoObject"
        /// </summary>
        /// <param name="writer">Экземпляр для записи XML</param>
        /// <param name="collection">Коллекция экземпляров</param>
        /// <param name="collectionTagName">Тэг самой коллекции</param>
        /// <param name="collectionItemTagName">Тэг объекта в коллекции</param>
        public static void WriteDynamicCollectionProperties(XmlDictionaryWriter writer, IEnumerable<object> collection,
                                                        string collectionTagName, string collectionItemTagName)
        {
            writer.WriteStartElement(collectionTagName);
            foreach (var item in collection)
            {
                // Each item must be an ExpandoObject, otherwise the cast throws; its keys become
                // element names.
                var ex = (IDictionary<string, object>)(ExpandoObject)item;
                writer.WriteStartElement(collectionItemTagName);
                foreach (var property in ex)
                {
                    writer.WriteElementString(property.Key, property.Value != null ?
                                              XmlHelper.SanitizeXmlString(property.Value.ToString()) : String.Empty);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Метод для записи свойств словаря в XML-представление
        /// </summary>
        /// <param name="writer">Экземпляр для записи XML</param>
        /// <param name="dictionary">Словарь экземпляров</param>
        /// <param name="dictionaryTagName">Тэг самого словаря</param>
        /// <param name="dictionaryItemTagName">Тэг объекта в словаре</param>
        public static void WriteDictionaryProperties(XmlDictionaryWriter writer, IDictionary<string, string> dictionary,
                                               string dictionaryTagName, string dictionaryItemTagName)
        {
            writer.WriteStartElement(dictionaryTagName);
            foreach (var item in dictionary)
            {
                writer.WriteStartElement(dictionaryItemTagName);
                // Keys and values are written as attributes, so a null value reaches
                // SanitizeXmlString as null.
                writer.WriteAttributeString("key", XmlHelper.SanitizeXmlString(item.Key));
                writer.WriteAttributeString("value", XmlHelper.SanitizeXmlString(item.Value));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Метод записи пагинатора в XML-структуру
        /// </summary>
        /// <param name="writer">Объект записи XML-представления</param>
        /// <param name="paginator">Объект с инф-ей о пагинаторе</param>
        public static void WritePaginator(XmlDictionaryWriter writer, Paginator paginator)
        {
            writer.WriteStartElement("Paginator");
            // Paginator is read through its public fields, not its properties, so a value exposed
            // only as a property is not written.
            var properties = typeof(Paginator).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var property in properties)
            {
                var name = property.Name;
                var value = property.GetValue(paginator);

                // A null nullable field is left out entirely, while a null reference field still
                // writes an empty element.
                if (Nullable.GetUnderlyingType(property.FieldType) != null && value == null) continue;
                writer.WriteElementString(name, value != null ? XmlHelper.SanitizeXmlString(value.ToString()) : String.Empty);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Метод об. для записи списка сложных объектов, под которые не подпадают методы обьрабтчики
        /// </summary>
        /// <typeparam name="TType">Тип объекта кот. вкл. в свой состав сложные типы</typeparam>
        /// <typeparam name="TType2">Тип сложного объекта</typeparam>
        /// <param name="writer">Объект записи XML-представления</param>
        /// <param name="list">Коллекция</param>
        public static void WriteListOfType<TType, TType2>(XmlDictionaryWriter writer, List<TType> list)
        {
            var lsType = typeof(TType);
            var propsList = lsType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var item in list)
            {
                // Each item is wrapped in an element named after TType, with no outer wrapper; the
                // caller supplies the surrounding element.
                writer.WriteStartElement(lsType.Name);

                foreach (var property in propsList)
                {
                    var name = property.Name;
                    var value = property.GetValue(item);

                    // Only a value whose exact runtime type is List<TType2> is nested, and it
                    // recurses with the type arguments swapped; any other list is written through
                    // ToString.
                    if (value != null && value.GetType().IsGenericType &&
                        value.GetType() == typeof(List<TType2>))
                    {
                        writer.WriteStartElement(name);
                        XmlSerializerHelper.WriteListOfType<TType2, TType>(writer, value as List<TType2>);
                        writer.WriteEndElement();
                    }
                    else
                        writer.WriteElementString(name, value != null ?
                                                  XmlHelper.SanitizeXmlString(value.ToString()) : String.Empty);
                }

                writer.WriteEndElement();
            }
        }
    }
}
