using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace AlraNix.API.Domain.Serializers
{
    /// <summary>
    /// Класс служат для сериализации объекта TaskListView в XML-представление
    /// </summary>
    public class TaskListViewXmlSerializer : XmlObjectSerializer
    {
        /// <summary>
        /// Метод используется для записи начального элемента объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("TaskList");
        }

        /// <summary>
        /// Метод используется для записи содержимого объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // A direct cast throws for any other type; a null graph leaves an empty TaskList
            // element.
            var concreteGraph = (TaskListView)graph;
            if (concreteGraph == null) { return; }

            // * Tasks 
            writer.WriteStartElement("Tasks");
            // Description is written as CDATA, not escaped text, so it keeps its markup characters
            // as written.
            var cstProperties = new string[] { "Description" };
            foreach (var item in concreteGraph.Tasks)
            {
                // Each task must be an ExpandoObject, otherwise the cast throws; its keys become
                // element names in insertion order.
                var exTask = (IDictionary<string, object>)(ExpandoObject)item;

                writer.WriteStartElement("Task");
                foreach (var taskProperty in exTask)
                {
                    // * Зарезервированные 
                    if (cstProperties.Contains(taskProperty.Key))
                    {
                        writer.WriteStartElement(taskProperty.Key);

                        XmlHelper.WriteCData(writer, taskProperty.Value != null ? taskProperty.Value.ToString() : null);

                        writer.WriteEndElement();
                    }
                    else
                        writer.WriteElementString(taskProperty.Key, taskProperty.Value != null ?
                                      XmlHelper.SanitizeXmlString(taskProperty.Value.ToString()) : String.Empty);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();


            // Count is read without a null check, so these lists must be non-null; an empty list
            // writes no element.
            if (concreteGraph.Priorities.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, concreteGraph.Priorities, "Priorities", "Priority");

            if (concreteGraph.Services.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, concreteGraph.Services, "Services", "Service");

            if (concreteGraph.Statuses.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, concreteGraph.Statuses, "Statuses", "Status");

            if (concreteGraph.Users.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, concreteGraph.Users, "Users", "User");

            // Paginator is always written, even for an empty page.
            XmlSerializerHelper.WritePaginator(writer, concreteGraph.Paginator);
        }

        /// <summary>
        /// Метод используется для записи конечного элемента объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
            writer.WriteEndElement();
        }

        /// <summary>
        /// Метод используется для декорирования объекта данными
        /// </summary>
        /// <param name="reader">Экземпляр для чтения XML-файла</param>
        /// <param name="verifyObjectName">Флаг, указывающий на проверку имени элемента</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Метод используется для проверки текущего элемента
        /// </summary>
        /// <param name="reader">Экземпляр для чтения XML-файла</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            throw new System.NotSupportedException();
        }
    }
}
