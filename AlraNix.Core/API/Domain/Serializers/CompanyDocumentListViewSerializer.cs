/*
 * Writes a CompanyDocumentListView as a CompanyDocumentList element with the documents followed by
 * the paginator, both emitted by XmlSerializerHelper. The base WriteObject calls start, content
 * and end in turn, so the end call closes CompanyDocumentList.
 */
using System;
using System.Xml;

using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Serializers
{
    public class CompanyDocumentListViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("CompanyDocumentList");
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            CompanyDocumentListView value = (CompanyDocumentListView)graph;
            if (value == null)
                return;

            // The CompanyDocuments property is written under the Documents and Document names. The
            // helper is called even for an empty list, unlike the asset and category serializers.
            XmlSerializerHelper.WriteDynamicCollectionProperties(writer, value.CompanyDocuments, "Documents", "Document");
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
