using System;
using System.Net;
using AlraNix.Common.Exceptions;

namespace AlraNix.Domain.Exceptions
{
	/// <summary>
	/// An error with a Russian and an English text and the event log type it is logged under.
	/// </summary>
	public class AlraNixLoggedException : Exception
	{
		public string ExceptionMessageRu { get; private set; }
		public string ExceptionMessageEn { get; private set; }
		public EventLogType EventLogType { get; private set; }

		public AlraNixLoggedException(string messageRu, string messageEn, EventLogType type)
			: base(messageEn)
		{
			ExceptionMessageRu = messageRu;
			ExceptionMessageEn = messageEn;
			EventLogType = type;
		}
	}

	public class SmsException : AlraNixLoggedException
	{
		public SmsException(string messageRu, string messageEn, EventLogType type) : base(messageRu, messageEn, type) { }
	}

	public class ImportMailException : AlraNixLoggedException
	{
		/// <summary>False when the error is not to be mailed back to the sender.</summary>
		public bool SendToSender { get; private set; }

		public ImportMailException(string messageRu, string messageEn, EventLogType type = EventLogType.Error, bool sendToSender = true)
			: base(messageRu, messageEn, type)
		{
			SendToSender = sendToSender;
		}
	}

	public class TaskRepeatException : AlraNixLoggedException
	{
		public int RuleId { get; private set; }

		public TaskRepeatException(string messageRu, string messageEn, EventLogType type, int ruleId)
			: base(messageRu, messageEn, type)
		{
			RuleId = ruleId;
		}
	}

	/// <summary>The message is a code such as "BM_TYPE_UNDEFINED".</summary>
	public class ModelException : Exception
	{
		public ModelException(string message) : base(message) { }
	}

	public class AlraNixException : Exception
	{
		public AlraNixException(string message) : base(message) { }
	}

	/// <summary>The task was changed by another user since it was loaded.</summary>
	public class ConcurrentTaskException : Exception
	{
		public ConcurrentTaskException(string message) : base(message) { }
	}

	public class ExternalServiceException : Exception
	{
		public string RedirectUrl { get; private set; }

		public ExternalServiceException(string redirectUrl, string message = null) : base(message)
		{
			RedirectUrl = redirectUrl;
		}
	}

	public class CountOfFailedConnectionsException : Exception
	{
		public CountOfFailedConnectionsException(string message) : base(message) { }
	}

	/// <summary>
	/// An API error: HttpExceptionMiddleware writes the status code and the message.
	/// </summary>
	public class HttpResponseException : HttpException
	{
		public string Details { get; private set; }

		public HttpResponseException(HttpStatusCode statusCode, string message = null, string details = null)
			: base(statusCode, message ?? statusCode.ToString())
		{
			Details = details;
		}
	}
}
