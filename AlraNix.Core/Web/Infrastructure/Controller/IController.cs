/*
 * Gives implementers access to the ASP.NET Core HTTP context, request and response, plus a
 * string-to-string path mapping method.
 */
using Microsoft.AspNetCore.Http;

namespace AlraNix.Web.Infrastructure.Controller
{
    public interface IController
    {
        HttpContext Context { get; }
        HttpRequest Request { get; }
        HttpResponse Response { get; }

        string MapPath(string filePath);
    }
}
