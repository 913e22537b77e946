/*
 * Writes a single ExpenseView as an Expense element. Its children are the view's public instance
 * properties, found by reflection, each written as sanitized text. It works like
 * CommonViewSerializer except that a null Rate is left out.
 */
using System;
using System.Reflection;
using System.Xml;

using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;

namespace AlraNix.API.Domain.Serializers
{
    public class ExpenseViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("Expense");
        }

        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
            writer.WriteEndElement();
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // This is a hard cast, so other graph types throw, while a null graph yields an empty
            // Expense element.
            ExpenseView value = (ExpenseView)graph;

            if (value == null)
                return;

            foreach (PropertyInfo el in typeof(ExpenseView).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var name = el.Name;
                var val = el.GetValue(value);

                // A null Rate writes no element at all, while any other null property writes an
                // empty one. A Rate of 0 is not null, so it is written.
                if (name == "Rate" && val == null)
                    continue;

                writer.WriteElementString(name, val != null ? XmlHelper.SanitizeXmlString(val.ToString()) : string.Empty);
            }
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
