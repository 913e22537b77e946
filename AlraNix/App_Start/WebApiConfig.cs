/*
 * Configures Web API only when the database enables it. A SystemFields entry with key IncludeAPI
 * and value True turns on attribute routes, a conventional api route and custom XML serializers
 * for the API view types. If no such entry exists, nothing is registered and the API has no
 * routes. A SqlException during the lookup is rethrown unchanged when debugging is enabled;
 * otherwise it is replaced by an exception carrying a localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Serializers;
using AlraNix.Domain.Models;
using System.Data.SqlClient;
using System.Web.Mvc;

namespace AlraNix.App_Start
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            try
            {
                // The data context comes from the MVC DependencyResolver, so that resolver must
                // already be configured. Only SqlException is caught below; any other failure here
                // propagates.
                if (DependencyResolver.Current.GetService<AlraNixDataContext>().SystemFields.Any(x => x.Key == "IncludeAPI" && x.Value == "True"))
                {
                    // Web API routes
                    config.MapHttpAttributeRoutes();

                    // Attribute routes are mapped first and take precedence. This route then maps
                    // api/tasks/15/comments to controller tasks, id 15 and resource comments; both
                    // trailing segments are optional.
                    config.Routes.MapHttpRoute(
                        name: "DefaultApi",
                        routeTemplate: "api/{controller}/{id}/{resource}",
                        defaults: new { id = RouteParameter.Optional, resource = RouteParameter.Optional }
                    );


                    // These serializers are set on the XML formatter only, so they affect XML
                    // responses and leave JSON output unchanged. Each call applies to the one view
                    // type it names.
                    XmlMediaTypeFormatter formatter = config.Formatters.XmlFormatter;

                    // List serializers
                    formatter.SetSerializer<AssetListView>(new AssetListViewSerializer());
                    formatter.SetSerializer<CategoryListView>(new CategoryListViewSerializer());
                    formatter.SetSerializer<ExecutorGroupListView>(new ExecutorGroupListViewSerializer());
                    formatter.SetSerializer<ServiceListView>(new ServiceListViewXmlSerializer());
                    formatter.SetSerializer<TaskFormView>(new TaskFormViewXmlSerializer());
                    formatter.SetSerializer<TaskLifetimeListView>(new TaskLifetimeListViewXmlSerializer());
                    formatter.SetSerializer<TaskListView>(new TaskListViewXmlSerializer());
                    formatter.SetSerializer<TaskTypeListView>(new TaskTypeListViewSerializer());
                    formatter.SetSerializer<UserListView>(new UserListViewSerializer());
                    formatter.SetSerializer<ExpensesListView>(new ExpensesListViewSerializer());
                    formatter.SetSerializer<ExpenseView>(new ExpenseViewSerializer());
                    formatter.SetSerializer<CompanyListView>(new CompanyListViewSerializer());
                    formatter.SetSerializer<AssetTypeListView>(new AssetTypeListViewSerializer());

                    // Single view serializers
                    formatter.SetSerializer<AssetView>(new CommonViewSerializer<AssetView>());
                    formatter.SetSerializer<CompanyView>(new CommonViewSerializer<CompanyView>());
                    formatter.SetSerializer<CompanyDocumentView>(new CommonViewSerializer<CompanyDocumentView>());
                    formatter.SetSerializer<CompanyDocumentListView>(new CompanyDocumentListViewSerializer());
                }
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                // IsDebuggingEnabled follows the compilation debug setting. Debug builds see the
                // original SQL error, while other builds get only the generic message.
                if(System.Web.HttpContext.Current.IsDebuggingEnabled)
                {
                    throw e;
                }
                else
                {
                    throw new Exception(Helpers.ResourceHelper.GeneralResource("Common.WrongDataContext"));
                }
            }
        }
    }
}
