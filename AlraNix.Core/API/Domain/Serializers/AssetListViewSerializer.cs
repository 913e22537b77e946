/*
 * Writes an AssetListView as an AssetList element holding the assets and then the paginator, both
 * through XmlSerializerHelper. XmlObjectSerializer.WriteObject calls start, content and end in
 * that order, so the end call closes the AssetList element.
 */
using System;
using System.Xml;

using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Serializers
{
    public class AssetListViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("AssetList");
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // A graph that is not an AssetListView makes this cast throw.
            AssetListView value = (AssetListView)graph;
            if (value == null)
                return;

            // An empty asset list writes no Assets element at all, but the paginator below is
            // still written.
            if (value.Assets.Count > 0)
                XmlSerializerHelper.WriteDynamicCollectionProperties(writer, value.Assets, "Assets", "Asset");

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
