/*
 * Plain redirect description of controller, action, route values and info text; it derives from no
 * action result type.
 */
namespace AlraNix.Domain.ViewModels
{
    public class RedirectResult
    {
        public string Controller { get; set; }

        public string Action { get; set; }

        public object RouteValues { get; set; }

        public string Info { get; set; }
    }
}
