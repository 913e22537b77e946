using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Toolkit.Helpers
{
	public static class XmlHelper
	{
		public static string GetCurrentLanguageText(XElement data)
		{
			return data.GetCurrentLanguageText();
		}

		/// <summary>The text without the characters XML 1.0 does not allow.</summary>
		public static string SanitizeXmlString(string value)
		{
			if (value == null) return null;
			var sb = new StringBuilder(value.Length);
			foreach (var c in value)
				if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)) sb.Append(c);
			return sb.ToString();
		}

		/// <summary>Writes the text as CDATA: characters XML 1.0 does not allow are left out, and a "]]>" in it is split across two sections.</summary>
		public static void WriteCData(XmlWriter writer, string value)
		{
			var parts = (value != null ? SanitizeXmlString(value) : String.Empty).Split(new[] { "]]>" }, StringSplitOptions.None);
			for (var i = 0; i < parts.Length; i++)
				writer.WriteCData((i > 0 ? ">" : String.Empty) + parts[i] + (i < parts.Length - 1 ? "]]" : String.Empty));
		}
	}

	/// <summary>Conversions of API input that may come as a number, a text or a list.</summary>
	public static class ObjectHelpers
	{
		public static int[] DynamicToInt32Array(object value)
		{
			// A JSON text or number of a dynamic body is a JValue, a list of no children: take its value.
			if (value is Newtonsoft.Json.Linq.JValue j) value = j.Value;
			if (value == null) return null;
			if (value is string s) return s.GetIdsFromString();
			if (value is IEnumerable e) return e.Cast<object>().Select(x => Convert.ToInt32(x, CultureInfo.InvariantCulture)).ToArray();
			return new[] { Convert.ToInt32(value, CultureInfo.InvariantCulture) };
		}

		public static int? DynamicToNullableInt32(object value)
		{
			// A JSON number or null of a dynamic body is a JValue: take its value.
			if (value is Newtonsoft.Json.Linq.JValue j) value = j.Value;
			if (value == null) return null;
			if (value is string s) return s.ToInteger();
			return Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		/// <summary>The date (a DateTime or a text) moved from one time zone to another; null or empty gives null.</summary>
		public static DateTime? DynamicToNullableDateTime(object value, string fromTimeZoneId, string toTimeZoneId)
		{
			// A JSON date or text of a dynamic body is a JValue, which prints a date in the current culture: take its value.
			if (value is Newtonsoft.Json.Linq.JValue j) value = j.Value;
			if (value == null || value is string s && string.IsNullOrWhiteSpace(s)) return null;
			var date = value is DateTime d ? d : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
			return date.ConvertToTimeZone(fromTimeZoneId, toTimeZoneId);
		}
	}
}
