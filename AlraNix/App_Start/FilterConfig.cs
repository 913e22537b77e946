/*
 * Registers HandleErrorFilterAttribute as a global MVC filter, so it applies to every controller
 * action.
 */
using System.Web;
using System.Web.Mvc;
using AlraNix.Filters;

namespace AlraNix.App_Start
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorFilterAttribute());
        }
    }
}
