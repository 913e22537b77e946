/*
 * Serves the messaging service-worker script from the web root after replacing its configuration
 * placeholders with values from app settings, and returns it as UTF-8 JavaScript.
 */
namespace AlraNix.Mvc.MvcControllers
{
    using System.IO;
    using System.Text;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Mvc;
    using AlraNix.Helpers;
    using Common.Exceptions;

    public class CustomFileController : Controller
    {
        [HttpGet]
        public FileContentResult Get([FromServices] IWebHostEnvironment env)
        {
            var path = Path.Combine(env.WebRootPath, "Scripts/firebase-messaging-sw.js");
            if (!System.IO.File.Exists(path))
            {
                // A missing script file is reported as a 404 through AlraNixWebException.
                throw new AlraNixWebException(404);
            }

            var text = System.IO.File.ReadAllText(path);
            // Each Replace swaps every occurrence of its placeholder, so a "{apiKey}" that appears
            // twice gets the ApiKey setting in both places.
            text = text.Replace("{apiKey}", ConfigurationHelper.AppSettings["ApiKey"]);
            text = text.Replace("{projectId}", ConfigurationHelper.AppSettings["ProjectId"]);
            text = text.Replace("{storageBucket}", ConfigurationHelper.AppSettings["StorageBucket"]);
            text = text.Replace("{messagingSenderId}", ConfigurationHelper.AppSettings["MessagingSenderId"]);
            text = text.Replace("{appId}", ConfigurationHelper.AppSettings["AppId"]);
            // Encoding.UTF8.GetBytes writes no byte-order mark, and the content type declares the
            // charset explicitly.
            return File(Encoding.UTF8.GetBytes(text), "application/javascript; charset=utf-8");
        }
    }
}
