/*
 * Writes a CompanyListView as a CompanyList element holding the companies and then the paginator,
 * both written through XmlSerializerHelper. The base WriteObject calls start, content and end in
 * sequence, so the end call closes CompanyList.
 */
using System;
using System.Xml;

using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Serializers
{
    public class CompanyListViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("CompanyList");
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // The cast throws for a graph of another type, while a null graph leaves CompanyList
            // empty.
            CompanyListView value = (CompanyListView)graph;
            if (value == null)
                return;

            // There is no count check here, so an empty company list still goes to the helper.
            XmlSerializerHelper.WriteDynamicCollectionProperties(writer, value.Companies, "Companies", "Company");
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
