using System.Net;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers.Base
{
    [Authorize]
    [ApiExceptionFilter]
    [Route("api/[controller]")]
    public class BaseController<TService> : ControllerBase
    {
        /// <summary>"json" gives application/json for HttpResponseMessage, any other value text/plain.</summary>
        protected string mediaType = "plain";

        public TService Service;
        public AlraNixDataContext DataContext;

        public BaseController(TService service, AlraNixDataContext dc)
        {
            Service = service;
            DataContext = dc;
        }

        protected IAlraNixPrincipal principal => User as IAlraNixPrincipal;

        protected IAlraNixIdentity identity => principal?.Identity as IAlraNixIdentity;

        protected ObjectResult CreateResponse(HttpStatusCode statusCode, object value = null)
        {
            return new ObjectResult(value) { StatusCode = (int)statusCode };
        }

        protected IActionResult HttpResponseMessage(HttpStatusCode statusCode, string message)
        {
            return new ContentResult { StatusCode = (int)statusCode, Content = message, ContentType = (mediaType.ToLower() == "json" ? "application/json" : "text/plain") + "; charset=utf-8" };
        }
    }
}
