using AlraNix.Common.Exceptions;
using AlraNix.Domain.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace AlraNix.Web.API.Controllers.Base
{
    /// <summary>
    /// Answers the errors that carry a status code (HttpResponseException and other HttpException,
    /// AlraNixWebException; ConcurrentTaskException as 409) with that code and a {Message, MessageDetail} body.
    /// </summary>
    public class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            var ex = context.Exception;
            int? status = ex switch
            {
                HttpException e => e.StatusCode,
                AlraNixWebException e => e.StatusCode,
                ConcurrentTaskException => 409,
                _ => null
            };
            if (status == null)
                return;
            context.Result = new ObjectResult(new Response { Message = ex.Message, MessageDetail = (ex as HttpResponseException)?.Details }) { StatusCode = status };
            context.ExceptionHandled = true;
        }
    }
}
