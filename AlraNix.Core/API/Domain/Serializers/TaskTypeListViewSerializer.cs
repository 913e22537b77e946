using AlraNix.API.Domain.Models.Views;
using System.Runtime.Serialization;
using System.Xml;

namespace AlraNix.API.Domain.Serializers
{
    /// <summary>
    /// Класс служат для сериализации объекта TaskTypeListView в XML-представление
    /// </summary>
    public class TaskTypeListViewSerializer : XmlObjectSerializer
    {
        /// <summary>
        /// Метод используется для записи начального элемента объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("TaskTypeList");
        }

        /// <summary>
        /// Метод используется для записи содержимого объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // A direct cast throws for any other type; a null graph leaves an empty TaskTypeList
            // element.
            var concreteGraph = (TaskTypeListView)graph;
            if (concreteGraph == null) { return; }

            // Count is read without a null check, so TaskTypes must be non-null; an empty list
            // writes no TaskTypes element.
            if (concreteGraph.TaskTypes.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, concreteGraph.TaskTypes, "TaskTypes", "TaskType");

            // Paginator is always written.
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
