using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlraNix.Common;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Web.Infrastructure.View
{
	/// <summary>
	/// Содержит описания свойств и методов, доступных из шаблонов HAML
	/// </summary>
	public class Template : NHaml.Template
	{
		/// <summary>
		/// Replaced by the controller's ViewData in ViewFactory.GetView.
		/// </summary>
		public ViewData ViewData;

		public HttpContext HttpContext;
		/// <summary>
		/// Gives templates a non-null ViewData when created outside the factory.
		/// </summary>
		public Template() =>
			ViewData = new ViewData();

		/// <summary>
		/// The plain values of an entity type (the writable ones as RequestHelper.InitializeFromRequest binds them), for generic lists and forms;
		/// EF proxies give their entity type, xml columns ("...Mapped") are left out.
		/// </summary>
		public static List<PropertyInfo> Fields(Type type, bool writable = true)
		{
			if (type.Namespace == "Castle.Proxies") type = type.BaseType;
			return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && (p.CanWrite || !writable) && p.GetIndexParameters().Length == 0 && !p.Name.EndsWith("Mapped")
				&& (Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType) is Type t && (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid) || t == typeof(TimeSpan))).ToList();
		}

		/// <summary>
		/// A query string value of the current request, or null.
		/// </summary>
		public string Query(string key) => HttpContext?.Request.Query.TryGetValue(key, out var v) == true ? v.ToString() : null;

		/// <summary>
		/// Метод, непосредственно запускающий формирование представления
		/// </summary>
		/// <param name="textWriter"></param>
		protected override void CoreRender(System.IO.TextWriter textWriter)
		{
		}
	}
}
