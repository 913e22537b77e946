/*
 * Writes any reference type as XML by reflection. The root element takes the type's Name, and each
 * public instance property becomes a child element whose text is passed through
 * XmlHelper.SanitizeXmlString.
 */
using System;
using System.Reflection;
using System.Xml;

using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;

namespace AlraNix.API.Domain.Serializers
{
    public class CommonViewSerializer<TType> : System.Runtime.Serialization.XmlObjectSerializer where TType : class
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement(typeof(TType).Name);
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // Using as rather than a cast means a null or wrongly typed graph writes an empty root
            // element instead of throwing.
            TType value = graph as TType;
            if (value == null)
                return;

            foreach (PropertyInfo el in typeof(TType).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                string name = el.Name;
                object val = el.GetValue(value);

                // A null value becomes an empty element, so null and an empty string look the same
                // in the output. Other values use ToString, so an int property Count of 5 gives a
                // Count element with the text 5.
                writer.WriteElementString(name, val != null ? XmlHelper.SanitizeXmlString(val.ToString()) : string.Empty);
            }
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
