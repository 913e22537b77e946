using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AlraNix.Common.Helpers
{
	public static class StringCompressionHelper
	{
		/// <summary>GZip of the UTF-8 text, as base64.</summary>
		public static string Compress(string text)
		{
			using (var ms = new MemoryStream())
			{
				using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
				{
					var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
					gz.Write(bytes, 0, bytes.Length);
				}
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		public static string Decompress(string compressed)
		{
			using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(compressed)), CompressionMode.Decompress))
			using (var reader = new StreamReader(gz, Encoding.UTF8))
				return reader.ReadToEnd();
		}
	}
}
