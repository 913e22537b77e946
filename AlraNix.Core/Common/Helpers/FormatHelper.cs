using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AlraNix.Common.Enums;
using AlraNix.Helpers;

namespace AlraNix.Common.Helpers
{
	public static class FormatHelper
	{
		private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
		private const string DateFormat = "dd.MM.yyyy HH:mm";
		private const string InvariantDateFormat = "MM/dd/yyyy HH:mm";

		#region time zones

		/// <summary>From the server's local zone to toTimeZoneId; a null zone id leaves the date as it is.</summary>
		public static DateTime ConvertToTimeZone(this DateTime date, string toTimeZoneId)
		{
			return date.ConvertToTimeZone(TimeZoneInfo.Local.Id, toTimeZoneId);
		}

		public static DateTime ConvertToTimeZone(this DateTime date, string fromTimeZoneId, string toTimeZoneId)
		{
			if (string.IsNullOrEmpty(fromTimeZoneId) || string.IsNullOrEmpty(toTimeZoneId) || fromTimeZoneId == toTimeZoneId) return date;
			return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(date, DateTimeKind.Unspecified),
				TimeZoneInfo.FindSystemTimeZoneById(fromTimeZoneId), TimeZoneInfo.FindSystemTimeZoneById(toTimeZoneId));
		}

		public static DateTime? ConvertToTimeZone(this DateTime? date, string toTimeZoneId)
		{
			return date?.ConvertToTimeZone(toTimeZoneId);
		}

		public static DateTime? ConvertToTimeZone(this DateTime? date, string fromTimeZoneId, string toTimeZoneId)
		{
			return date?.ConvertToTimeZone(fromTimeZoneId, toTimeZoneId);
		}

		/// <summary>A date text from the user's zone to the server's; text that is no date is returned as it is.</summary>
		public static string ToServerTimeZone(this string value, string fromTimeZoneId, string toTimeZoneId)
		{
			var date = ParseDate(value);
			return date.HasValue ? date.Value.ConvertToTimeZone(fromTimeZoneId, toTimeZoneId).ToDateString() : value;
		}

		/// <summary>A stored (server time) date text shown in the user's zone.</summary>
		public static string ToUserTimeZone(this string value, string timeZoneId)
		{
			var date = ParseDate(value);
			return date.HasValue ? date.Value.ConvertToTimeZone(timeZoneId).ToDateString() : value;
		}

		public static string ToUserTimeZone(this DateTime date, string timeZoneId)
		{
			return date.ConvertToTimeZone(timeZoneId).ToDateString();
		}

		/// <summary>The zone's current offset from UTC, e.g. "+03:00".</summary>
		public static string GetUtcOffset(string timeZoneId)
		{
			var zone = string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
			var offset = zone.GetUtcOffset(DateTime.UtcNow);
			return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
		}

		#endregion

		#region dates

		/// <summary>Day first (dd/MM/yyyy), for T-SQL CONVERT style 103.</summary>
		public static string ToSqlDate(this DateTime date)
		{
			return date.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
		}

		public static string ToDateString(this DateTime date)
		{
			return date.ToString(DateFormat, CultureInfo.InvariantCulture);
		}

		public static string ToDateString(this DateTime? date)
		{
			return date.HasValue ? date.Value.ToDateString() : string.Empty;
		}

		public static string ToShortDateTimeString(this DateTime date)
		{
			return date.ToString("g", CultureInfo.CurrentCulture);
		}

		public static string ToDateStringInvariant(this DateTime date)
		{
			return date.ToString(InvariantDateFormat, CultureInfo.InvariantCulture);
		}

		public static string ToDateStringInvariant(this DateTime? date)
		{
			return date.HasValue ? date.Value.ToDateStringInvariant() : string.Empty;
		}

		/// <summary>The date alone when the time is midnight or showTime is false, else date and time.</summary>
		public static string ToSmartDateString(this DateTime date, bool showTime = true)
		{
			return showTime && date.TimeOfDay != TimeSpan.Zero ? date.ToDateString() : date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		public static string ToTimeString(this DateTime date)
		{
			return date.ToString("HH:mm", CultureInfo.InvariantCulture);
		}

		/// <summary>Parses a dd.MM.yyyy date text (with seconds, as Russian prints a date), else an invariant (MM/dd/yyyy) one; an empty text is no date (MinValue).</summary>
		public static DateTime ToDateTime(string value)
		{
			if (string.IsNullOrEmpty(value))
				return DateTime.MinValue;
			return DateTime.TryParseExact(value, new[] { DateFormat, "dd.MM.yyyy H:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>A filter's date as its input shows it (dd.MM.yyyy, with or without the time), else the invariant (MM/dd/yyyy) form of its links; MinValue when it is no date.</summary>
		public static DateTime ToFilterDate(string value)
		{
			if (!DateTime.TryParseExact(value, new[] { "d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
				DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
			return d;
		}

		/// <summary>Parses a Russian (dd.MM.yyyy) date text.</summary>
		public static DateTime ToDateTimeRu(string value)
		{
			return DateTime.Parse(value, Ru);
		}

		private static DateTime? ParseDate(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return null;
			if (DateTime.TryParse(value, Ru, DateTimeStyles.None, out var d) || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
			return null;
		}

		/// <summary>The date with the time of day given as "H:m".</summary>
		public static DateTime ToCustomTime(this DateTime date, string time)
		{
			return date.Date + ParseTimeOfDay(time);
		}

		/// <summary>The date with its minutes set to the given value and the seconds cleared.</summary>
		public static DateTime ToCustomMinutes(this DateTime date, int minutes)
		{
			return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0, date.Kind).AddMinutes(minutes);
		}

		/// <summary>The day of date at the time "H:m"; null for an empty time.</summary>
		public static DateTime? ParseTime(DateTime date, string time)
		{
			return string.IsNullOrWhiteSpace(time) ? (DateTime?)null : date.Date + ParseTimeOfDay(time);
		}

		private static TimeSpan ParseTimeOfDay(string time)
		{
			var parts = (time ?? "0").Split(':');
			return new TimeSpan(int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), parts.Length > 1 ? int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : 0, 0);
		}

		public static DateTime? ConvertFromUnixTimestamp(long timestamp)
		{
			return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
		}

		/// <summary>The Excel (OLE automation) day number of a date text, or null when it is no date.</summary>
		public static double? ToExcelSerialNumber(string value)
		{
			var date = ParseDate(value);
			return date.HasValue ? date.Value.ToOADate() : (double?)null;
		}

		#endregion

		#region durations

		public static string AddLeadingZero(this int value, int length)
		{
			return value.ToString(CultureInfo.InvariantCulture).PadLeft(length, '0');
		}

		/// <summary>Minutes as "h:mm"; null gives an empty text.</summary>
		public static string MinutesToHoursMinutes(this long? minutes)
		{
			if (!minutes.HasValue) return string.Empty;
			var m = Math.Abs(minutes.Value);
			return (minutes < 0 ? "-" : "") + (m / 60) + ":" + (m % 60).ToString("00", CultureInfo.InvariantCulture);
		}

		public static string MinutesToHoursMinutes(this int? minutes)
		{
			return ((long?)minutes).MinutesToHoursMinutes();
		}

		public static string MinutesToHoursMinutes(this int minutes)
		{
			return ((long?)minutes).MinutesToHoursMinutes();
		}

		/// <summary>Like MinutesToHoursMinutes, but null gives "0:00".</summary>
		public static string MinutesToHoursMinutesTotal(long? minutes)
		{
			return (minutes ?? 0).MinutesToHoursMinutes();
		}

		public static string MinutesToHoursMinutes(this long minutes)
		{
			return ((long?)minutes).MinutesToHoursMinutes();
		}

		/// <summary>Whole hours as "h", otherwise "h:mm".</summary>
		public static string MinutesToHoursOrHoursMinutes(int minutes)
		{
			return minutes % 60 == 0 ? (minutes / 60).ToString(CultureInfo.InvariantCulture) : minutes.MinutesToHoursMinutes();
		}

		public static string HoursToHoursMinutes(this decimal? hours)
		{
			return hours.HasValue ? ((long)Math.Round(hours.Value * 60)).MinutesToHoursMinutes() : string.Empty;
		}

		public static string HoursToHoursMinutes(this decimal hours)
		{
			return ((decimal?)hours).HoursToHoursMinutes();
		}

		public static string HoursToHoursMinutes(this int hours)
		{
			return ((decimal?)hours).HoursToHoursMinutes();
		}

		/// <summary>Hours as "h:mm"; with showZero false, zero gives an empty text.</summary>
		public static string FormatDecimalToTime(this decimal hours, bool showZero)
		{
			return hours == 0 && !showZero ? string.Empty : ((decimal?)hours).HoursToHoursMinutes();
		}

		public static string GetTimeString(this TimeSpan time)
		{
			return ((long)Math.Round(time.TotalMinutes)).MinutesToHoursMinutes();
		}

		public static string GetTimeString(this TimeSpan? time)
		{
			return time.HasValue ? time.Value.GetTimeString() : string.Empty;
		}

		/// <summary>Minutes (a time left, negative when overdue) as "h:mm".</summary>
		public static string GetDateTimeString(this double? minutes)
		{
			return minutes.HasValue ? ((long)Math.Round(minutes.Value)).MinutesToHoursMinutes() : string.Empty;
		}

		/// <summary>"h:mm" or a number of minutes to minutes.</summary>
		public static int ToMinutes(this string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return 0;
			if (!value.Contains(':')) return (int)Math.Round(decimal.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture));
			var t = ParseTimeOfDay(value.TrimStart('-'));
			return (value.TrimStart().StartsWith("-") ? -1 : 1) * (int)t.TotalMinutes;
		}

		/// <summary>Decimal hours to whole minutes.</summary>
		public static int ToMinutes(this decimal hours)
		{
			return (int)Math.Round(hours * 60);
		}

		/// <summary>"h:mm" to decimal hours.</summary>
		public static decimal ToHoursAndMinutesDecimal(string value)
		{
			return Math.Round(value.ToMinutes() / 60m, 2);
		}

		#endregion

		#region numbers

		public static int? ToInteger(this string value)
		{
			return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (int?)null;
		}

		public static int? ToInteger(object value)
		{
			return value?.ToString().ToInteger();
		}

		/// <summary>"true"/"on"/"1" (any case) give true, anything else false.</summary>
		public static bool ToBoolean(this string value)
		{
			var v = value?.Trim().ToLowerInvariant();
			return v == "true" || v == "on" || v == "1";
		}

		public static string FormatNumber(decimal? value)
		{
			return value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
		}

		private static decimal? ParseNumber(string value, CultureInfo culture)
		{
			if (string.IsNullOrWhiteSpace(value)) return null;
			return decimal.TryParse(value.Trim().Replace(" ", ""), NumberStyles.Number, culture, out var d) ? d : (decimal?)null;
		}

		/// <summary>A number typed with a comma or a point, written with a point; "" when it is no number.</summary>
		public static string ToInvariantNumberOrEmptyString(string value)
		{
			return ParseNumber(value?.Replace(',', '.'), CultureInfo.InvariantCulture)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
		}

		public static string ToInvariantNumber(string value)
		{
			return ParseNumber(value?.Replace(',', '.'), CultureInfo.InvariantCulture)?.ToString(CultureInfo.InvariantCulture) ?? value;
		}

		/// <summary>A stored (invariant) number in the current culture's form.</summary>
		public static string ToLocalNumber(string value)
		{
			return ParseNumber(value, CultureInfo.InvariantCulture)?.ToString(CultureInfo.CurrentCulture) ?? value;
		}

		public static string ToLocalNumberOrEmptyString(string value)
		{
			return ParseNumber(value, CultureInfo.InvariantCulture)?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
		}

		#endregion

		#region text

		public static string frmt(this string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		public static string GetFirstSubstring(this string value, int length)
		{
			return value == null || value.Length <= length ? value : value.Substring(0, length);
		}

		public static string RemoveTags(this string value)
		{
			return value == null ? null : Regex.Replace(value, "<[^>]*>", string.Empty);
		}

		public static string RemoveLiTag(string value)
		{
			return value == null ? null : Regex.Replace(value, "</?(li|ul|ol)[^>]*>", string.Empty, RegexOptions.IgnoreCase);
		}

		public static string ReplaceAmp(string value)
		{
			return value?.Replace("&", "&amp;");
		}

		private static readonly (HtmlSymbol symbol, string entity, string text)[] Entities =
		{
			(HtmlSymbol.Lt, "&lt;", "<"), (HtmlSymbol.Gt, "&gt;", ">"), (HtmlSymbol.Nbsp, "&nbsp;", " "), (HtmlSymbol.Quot, "&quot;", "\""),
			(HtmlSymbol.Charp8594, "&#8594;", "→"), (HtmlSymbol.Charp171, "&#171;", "«"), (HtmlSymbol.Charp187, "&#187;", "»"),
			(HtmlSymbol.Charp43, "&#43;", "+"), (HtmlSymbol.Charp39, "&#39;", "'"), (HtmlSymbol.Amp, "&amp;", "&")
		};

		/// <summary>Turns the chosen HTML entities (all by default) back into their characters; &amp; goes last.</summary>
		public static string ReproduceTags(this string value, HtmlSymbol symbols)
		{
			if (value == null) return null;
			foreach (var e in Entities.Where(e => symbols.HasFlag(e.symbol)))
				value = value.Replace(e.entity, e.text);
			return value;
		}

		public static string ReproduceTags(this string value)
		{
			return value.ReproduceTags(EnumCommonHelper.AllHtmlSymbol);
		}

		/// <summary>Escapes a link so it can stand as one query value in an Excel "url text" cell.</summary>
		public static string ConvertLinkForExcel(string link)
		{
			return Uri.EscapeDataString(link ?? string.Empty);
		}

		public static IEnumerable<string> SplitAndTrim(string value)
		{
			return (value ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
		}

		/// <summary>The file name of an entry "path;name": the part before ';' without its folders.</summary>
		public static string ExtractFileName(string entry)
		{
			return Path.GetFileName((entry ?? string.Empty).Split(';')[0].Trim().Replace('\\', '/'));
		}

		#endregion

		#region encoding

		private static RSA Rsa(bool forDecrypt)
		{
			var key = (forDecrypt ? ConfigurationHelper.AppSettings["privateRSAKey"] : null) ?? ConfigurationHelper.AppSettings["publicRSAKey"];
			var rsa = RSA.Create();
			rsa.FromXmlString(Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(key)));
			return rsa;
		}

		/// <summary>
		/// RSA (PKCS#1) of the ASCII text as base64 with '/' written '|' and '+' written '{', as the mailed evaluation links.
		/// </summary>
		public static string EncodeRsa(this string value)
		{
			using (var rsa = Rsa(false))
				return Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes(value ?? string.Empty), RSAEncryptionPadding.Pkcs1)).Replace("/", "|").Replace("+", "{");
		}

		public static string EncodeRsa(this int value)
		{
			return value.ToString(CultureInfo.InvariantCulture).EncodeRsa();
		}

		public static string EncodeRsa(this int? value)
		{
			return value.HasValue ? value.Value.EncodeRsa() : null;
		}

		/// <summary>Reverses EncodeRsa; needs the private key (AppSettings privateRSAKey, else a full key pair in publicRSAKey).</summary>
		public static string DecodeRsa(this string value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			var data = Convert.FromBase64String(WebUtility.UrlDecode(value).Replace(" ", "+").Replace("|", "/").Replace("{", "+"));
			using (var rsa = Rsa(true))
				return Encoding.ASCII.GetString(rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1));
		}

		private static readonly char[] XorKey = { (char)5, (char)9, (char)3, (char)12, (char)6, (char)10, (char)1 };

		/// <summary>XOR of each character with the key (a fixed one for null); applying it twice gives the text back.</summary>
		public static string XorStrings(string value, string key)
		{
			if (value == null) return null;
			var k = string.IsNullOrEmpty(key) ? XorKey : key.ToCharArray();
			var sb = new StringBuilder(value.Length);
			for (var i = 0; i < value.Length; i++)
				sb.Append((char)(value[i] ^ k[i % k.Length]));
			return sb.ToString();
		}

		#endregion
	}
}
