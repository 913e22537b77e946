using AlraNix.API.Domain.Models.Views;
using System.Runtime.Serialization;
using System.Xml;

namespace AlraNix.API.Domain.Serializers
{
    /// <summary>
    /// Класс служат для сериализации объекта ServiceListView в XML-представление
    /// </summary>
    public class ServiceListViewXmlSerializer : XmlObjectSerializer
    {
        /// <summary>
        /// Метод используется для записи начального элемента объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            // The root element is opened here and closed by WriteEndObject, so the two overrides
            // must stay paired; graph is not read, so the root is written even when the content
            // step writes nothing.
            writer.WriteStartElement("ServiceList");
        }

        /// <summary>
        /// Метод используется для записи содержимого объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // A direct cast throws InvalidCastException for any other type; only a null graph
            // reaches the early return, leaving an empty ServiceList element.
            var concreteGraph = (ServiceListView)graph;
            if (concreteGraph == null) { return; }

            // An empty Services list writes no Services element at all, so consumers must treat a
            // missing element as an empty list.
            if (concreteGraph.Services.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, concreteGraph.Services, "Services", "Service");

            // Paginator is always written, even when there are no services.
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
            // This serializer is write-only; reading XML back is not supported.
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
