using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using AlraNix.API.Domain.Models.Views;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace AlraNix.API.Domain.Serializers
{
    /// <summary>
    /// application/xml and text/xml output of the API views through their own serializers (the former
    /// WebApiConfig SetSerializer list); other types are left to the other formatters.
    /// </summary>
    public class XmlSerializersOutputFormatter : TextOutputFormatter
    {
        public static readonly Dictionary<Type, XmlObjectSerializer> Serializers = new Dictionary<Type, XmlObjectSerializer>
        {
            { typeof(AssetListView), new AssetListViewSerializer() },
            { typeof(CategoryListView), new CategoryListViewSerializer() },
            { typeof(ExecutorGroupListView), new ExecutorGroupListViewSerializer() },
            { typeof(ServiceListView), new ServiceListViewXmlSerializer() },
            { typeof(TaskFormView), new TaskFormViewXmlSerializer() },
            { typeof(TaskLifetimeListView), new TaskLifetimeListViewXmlSerializer() },
            { typeof(TaskListView), new TaskListViewXmlSerializer() },
            { typeof(TaskTypeListView), new TaskTypeListViewSerializer() },
            { typeof(UserListView), new UserListViewSerializer() },
            { typeof(ExpensesListView), new ExpensesListViewSerializer() },
            { typeof(ExpenseView), new ExpenseViewSerializer() },
            { typeof(CompanyListView), new CompanyListViewSerializer() },
            { typeof(AssetTypeListView), new AssetTypeListViewSerializer() },
            { typeof(AssetView), new CommonViewSerializer<AssetView>() },
            { typeof(CompanyView), new CommonViewSerializer<CompanyView>() },
            { typeof(CompanyDocumentView), new CommonViewSerializer<CompanyDocumentView>() },
            { typeof(CompanyDocumentListView), new CompanyDocumentListViewSerializer() }
        };

        public XmlSerializersOutputFormatter()
        {
            SupportedMediaTypes.Add("application/xml");
            SupportedMediaTypes.Add("text/xml");
            SupportedEncodings.Add(Encoding.UTF8);
        }

        protected override bool CanWriteType(Type type) => type != null && Serializers.ContainsKey(type);

        public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding selectedEncoding)
        {
            using var buffer = new MemoryStream();
            using (var writer = XmlDictionaryWriter.CreateTextWriter(buffer, selectedEncoding, false))
                Serializers[context.ObjectType].WriteObject(writer, context.Object);
            buffer.Position = 0;
            await buffer.CopyToAsync(context.HttpContext.Response.Body);
        }
    }
}
