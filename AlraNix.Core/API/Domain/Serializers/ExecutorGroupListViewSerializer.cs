/*
 * Writes an ExecutorGroupListView as an ExecutorGroupList element with the executor groups and
 * then the paginator, both written via XmlSerializerHelper. The base WriteObject calls start,
 * content and end in order, so the end call closes ExecutorGroupList.
 */
using System;
using System.Xml;

using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Serializers
{
    public class ExecutorGroupListViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("ExecutorGroupList");
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // Any other graph type makes this cast throw.
            ExecutorGroupListView value = (ExecutorGroupListView)graph;
            if (value == null)
                return;

            // The helper is called even when ExecutorGroups is empty, and what an empty list
            // produces is up to the helper.
            XmlSerializerHelper.WriteDynamicCollectionProperties(writer, value.ExecutorGroups, "ExecutorGroups", "ExecutorGroup");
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
