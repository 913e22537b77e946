/*
 * Writes a CategoryListView as a CategoryList element containing the categories and then the
 * paginator, handing both to XmlSerializerHelper. The base WriteObject calls start, content and
 * end in that order, so the end call closes CategoryList.
 */
using System;
using System.Xml;

using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Serializers
{
    public class CategoryListViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("CategoryList");
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // A graph of any other type fails this cast.
            CategoryListView value = (CategoryListView)graph;
            if (value == null)
                return;

            // Zero categories means no Categories element, so CategoryList then holds only the
            // paginator.
            if (value.Categories.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, value.Categories, "Categories", "Category");

            XmlSerializerHelper.WritePaginator(writer, value.Paginator);
        }

        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
            writer.WriteEndElement();
        }


        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            throw new NotImplementedException();
        }

        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            throw new NotImplementedException();
        }
    }
}
