/*
 * Writes an ExpensesListView under a root named TaskExpensesList, which differs from the class
 * name. The root holds the expenses and then the paginator, both written via XmlSerializerHelper.
 * The base WriteObject calls start, content and end in order, so the end call closes
 * TaskExpensesList.
 */
using System;
using System.Xml;

using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Serializers
{
    public class ExpensesListViewSerializer : System.Runtime.Serialization.XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            writer.WriteStartElement("TaskExpensesList");
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            ExpensesListView value = (ExpensesListView)graph;
            if (value == null)
                return;

            // Each expense is written as an Expense item inside Expenses, with no empty-list check
            // first.
            XmlSerializerHelper.WriteDynamicCollectionProperties(writer, value.Expenses, "Expenses", "Expense");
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
