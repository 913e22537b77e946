/*
 * Generic Web API base that holds an injected service and data context. It exposes the request's
 * principal and identity cast to the application's own interfaces, along with the current session.
 * It also offers a helper that wraps a string in a response whose content type follows the
 * mediaType field.
 */
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.SessionState;

namespace AlraNix.API.Asterisk
{
    [Authorize]
    public class BaseController<TService> : ApiController
    {
        /// <summary>
        /// Derived actions overwrite this per request before calling HttpResponseMessage; "json" in
        /// any case selects JSON, and every other value yields text/plain.
        /// </summary>
        protected string mediaType = "plain";

        public TService Service;
        public AlraNixDataContext DataContext;

        public BaseController(TService service, AlraNixDataContext dc)
        {
            Service = service;
            DataContext = dc;
        }

		public IAlraNixPrincipal Principal
		{
			// Null when the principal is not an IAlraNixPrincipal; Identity then throws when it is
			// dereferenced.
			get { return RequestContext.Principal as IAlraNixPrincipal; }
		}

		public IAlraNixIdentity Identity
		{
			// Gives null when the identity is not an IAlraNixIdentity.
			get { return Principal.Identity as IAlraNixIdentity; }
		}

        public HttpSessionState Session
		{
			get { return HttpContext.Current.Session; }
		}

        /// <summary>
        /// ReasonPhrase is the enum name, so HttpStatusCode.BadRequest yields "BadRequest"; the
        /// body is the message encoded as UTF-8.
        /// </summary>
        public HttpResponseMessage HttpResponseMessage(HttpStatusCode statusCode, string message)
        {
            HttpContent content;
            if (mediaType.ToLower() == "json")
                content = new StringContent(message, Encoding.UTF8, "application/json");
            else content = new StringContent(message, Encoding.UTF8, "text/plain");

            return new HttpResponseMessage(statusCode)
            {
                Content = content,
                ReasonPhrase = statusCode.ToString()
            };
        }
    }
}
