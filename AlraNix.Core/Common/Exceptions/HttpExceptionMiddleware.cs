/*
 * Middleware that catches HttpException from later pipeline components and sets the response
 * status from it, using the message as the reason phrase; other exceptions propagate.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Common.Exceptions
{
	public class HttpExceptionMiddleware
	{
		private readonly RequestDelegate next;

		public HttpExceptionMiddleware(RequestDelegate next)
		{
			this.next = next;
		}

		public async Task Invoke(HttpContext context)
		{
			try {
				await next(context);
			}
			catch (HttpException ex) {
				context.Response.StatusCode = ex.StatusCode;
				context.Features.Get<IHttpResponseFeature>().ReasonPhrase = ex.Message;
			}
		}

		/// <summary>
		/// A plain static method, not an extension, so it is called as
		/// HttpExceptionMiddleware.UseHttpException(app).
		/// </summary>
		public static IApplicationBuilder UseHttpException(IApplicationBuilder application)
		{
			return application.UseMiddleware<HttpExceptionMiddleware>();
		}
	}
}
