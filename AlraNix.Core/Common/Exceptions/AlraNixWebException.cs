/*
 * Exception carrying an integer HTTP status code; the HttpStatusCode constructor casts the enum
 * and forwards to the integer one.
 */
using System;

namespace AlraNix.Common.Exceptions
{
	public class AlraNixWebException : Exception
	{
		public int StatusCode { get; set; }

		public AlraNixWebException(int status)
		{
			StatusCode = status;
		}

		public AlraNixWebException(System.Net.HttpStatusCode status) : this((int)status)
		{
		}
	}
}
