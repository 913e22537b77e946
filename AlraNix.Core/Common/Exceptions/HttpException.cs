/*
 * Exception carrying an HTTP status code, set only through constructors and read through
 * StatusCode. Each message and inner-exception variant comes in an int and an HttpStatusCode form,
 * the latter cast to int; HttpExceptionMiddleware turns it into the response status and reason
 * phrase.
 */
using System;
using System.Net;

namespace AlraNix.Common.Exceptions
{
	public class HttpException : Exception
	{
		private readonly int httpStatusCode;

		public HttpException(int httpStatusCode)
		{
			this.httpStatusCode = httpStatusCode;
		}

		public HttpException(HttpStatusCode httpStatusCode)
		{
			this.httpStatusCode = (int)httpStatusCode;
		}

		public HttpException(int httpStatusCode, string message)
			: base(message)
		{
			this.httpStatusCode = httpStatusCode;
		}

		public HttpException(HttpStatusCode httpStatusCode, string message)
			: base(message)
		{
			this.httpStatusCode = (int)httpStatusCode;
		}

		public HttpException(int httpStatusCode, string message, Exception inner)
			: base(message, inner)
		{
			this.httpStatusCode = httpStatusCode;
		}

		public HttpException(HttpStatusCode httpStatusCode, string message, Exception inner)
			: base(message, inner)
		{
			this.httpStatusCode = (int)httpStatusCode;
		}

		public int StatusCode { get { return httpStatusCode; } }
	}
}
