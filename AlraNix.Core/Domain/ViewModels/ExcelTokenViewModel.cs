/*
 * Holds a token with pause and success flags, an exception and a data stream.
 */
namespace AlraNix.Domain.ViewModels
{
	using System;
	using System.IO;

	public class ExcelTokenViewModel
	{
		public string Token { get; set; }

		public bool IsPause { get; set; }

		public bool IsSuccess { get; set; }

		public Exception Exception { get; set; }

		public Stream Stream { get; set; }
	}
}
