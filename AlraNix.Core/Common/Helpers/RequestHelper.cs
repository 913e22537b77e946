using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace AlraNix.Common.Helpers
{
	public static class RequestHelper
	{
		private static IFormCollection Form(HttpRequest request)
		{
			return request != null && request.HasFormContentType ? request.Form : null;
		}

		/// <summary>
		/// The query string value, else the form value; several values are joined by commas; null when absent.
		/// </summary>
		public static string QueryForm(this HttpRequest request, string key)
		{
			if (request == null || key == null) return null;
			StringValues v;
			if (request.Query.TryGetValue(key, out v) || (Form(request)?.TryGetValue(key, out v) ?? false))
				return v.ToString();
			return null;
		}

		public static string QueryFormIgnoreCase(this HttpRequest request, string key, string defaultValue = null)
		{
			return request.QueryForm(key) ?? defaultValue;
		}

		/// <summary>
		/// Like QueryForm, but falls back to the query string of the referring page.
		/// </summary>
		public static string QueryFormWithReferer(this HttpRequest request, string key)
		{
			var value = request.QueryForm(key);
			if (value != null) return value;
			var referer = request.Headers["Referer"].ToString();
			if (!Uri.TryCreate(referer, UriKind.Absolute, out var uri)) return null;
			return QueryHelpers.ParseQuery(uri.Query).TryGetValue(key, out var v) ? v.ToString() : null;
		}

		public static IEnumerable<string> AllKeys(this HttpRequest request)
		{
			var form = Form(request);
			return request.Query.Keys.Concat(form != null ? form.Keys : Enumerable.Empty<string>()).Distinct().ToArray();
		}

		public static NameValueCollection QueryCollection(this HttpRequest request)
		{
			var result = new NameValueCollection();
			foreach (var key in request.AllKeys())
				result[key] = request.QueryForm(key);
			return result;
		}

		public static string GetRawUrl(this HttpRequest request)
		{
			return request.GetEncodedPathAndQuery();
		}

		/// <summary>
		/// "1,2,x,3" gives [1,2,3]: parts that are not numbers are skipped; null gives an empty array.
		/// </summary>
		public static int[] GetIdsFromString(this string ids)
		{
			return Split(ids).Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? (int?)i : null)
				.Where(i => i.HasValue).Select(i => i.Value).ToArray();
		}

		public static float[] GetNumberFloatFromString(this string values)
		{
			return Split(values).Select(s => float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (float?)f : null)
				.Where(f => f.HasValue).Select(f => f.Value).ToArray();
		}

		public static decimal[] GetNumberDecimalFromString(this string values)
		{
			return Split(values).Select(s => decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (decimal?)d : null)
				.Where(d => d.HasValue).Select(d => d.Value).ToArray();
		}

		private static IEnumerable<string> Split(string values)
		{
			return (values ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
		}

		/// <summary>
		/// A list of tree paths such as "1|5|9|,2|7|" gives the last id of each path: [9,7].
		/// </summary>
		public static int[] GetIdsFromListPath(this string paths)
		{
			return Split(paths).Select(p => p.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault())
				.Where(p => p != null).SelectMany(p => p.GetIdsFromString()).ToArray();
		}

		/// <summary>
		/// Unsalted MD5 of the ASCII bytes as lower-case hex; "" for an empty source.
		/// </summary>
		public static string MD5Encode(string source)
		{
			if (string.IsNullOrEmpty(source)) return "";
			return Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(source))).ToLowerInvariant();
		}

		/// <summary>
		/// The file's bytes; maxFileSize is in kilobytes, and 0 or less turns the limit off.
		/// </summary>
		public static byte[] GetPostedFileContent(IFormFile file, int maxFileSize)
		{
			if (file == null) return new byte[0];
			if (maxFileSize > 0 && file.Length > maxFileSize * 1024L)
				throw new Exception(string.Format(CultureInfo.InvariantCulture, ResourceHelper.GeneralResource("Errors.BigFileUpload"), maxFileSize));
			using (var ms = new MemoryStream())
			{
				file.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Sets each public writable property of a plain type whose name (any case) is a request key.
		/// On a form post an unchecked checkbox is not sent, so a bool property missing from the form is set to false.
		/// </summary>
		public static void InitializeFromRequest<T>(this HttpRequest request, T entity)
		{
			var keys = request.AllKeys().ToList();
			foreach (var p in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!p.CanWrite || p.GetIndexParameters().Length > 0) continue;
				var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
				if (!(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeSpan))) continue;
				var key = keys.FirstOrDefault(k => string.Equals(k, p.Name, StringComparison.OrdinalIgnoreCase));
				if (key == null)
				{
					if (type == typeof(bool) && Form(request) != null) p.SetValue(entity, false);
					continue;
				}
				p.SetValue(entity, ConvertValue(request.QueryForm(key), p.PropertyType, type));
			}
		}

		private static object ConvertValue(string value, Type propertyType, Type type)
		{
			if (type == typeof(string)) return value;
			var first = (value ?? "").Split(',')[0].Trim();
			if (type == typeof(bool))
				return first.Equals("on", StringComparison.OrdinalIgnoreCase) || first == "1" || first.Equals("true", StringComparison.OrdinalIgnoreCase);
			if (first.Length == 0)
				return propertyType != type || !propertyType.IsValueType ? null : Activator.CreateInstance(type);
			if (type == typeof(DateTime))
				return DateTime.TryParse(first, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d) ? d : DateTime.Parse(first, CultureInfo.InvariantCulture);
			if (type.IsEnum) return Enum.Parse(type, first, true);
			if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) first = value.Trim().Replace(',', '.');
			return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, first);
		}
	}
}
