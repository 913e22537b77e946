using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace AlraNix.Common.Helpers
{
	public static class SessionHelper
	{
		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			TypeNameHandling = TypeNameHandling.Auto,
			ContractResolver = new NoNavigationResolver()
		};

		// Virtual reference properties are entity navigations; serializing a lazy-loading proxy through them walks the whole database.
		private class NoNavigationResolver : DefaultContractResolver
		{
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				if (member is PropertyInfo pi && pi.GetMethod?.IsVirtual == true && !pi.GetMethod.IsFinal && !pi.PropertyType.IsValueType && pi.PropertyType != typeof(string))
					p.ShouldSerialize = _ => false;
				return p;
			}
		}

		/// <summary>Stores the object in the session as JSON.</summary>
		public static void SetObject(this ISession session, string key, object value)
		{
			session.SetString(key, JsonConvert.SerializeObject(value, Settings));
		}

		/// <summary>The stored object, or default when the key is absent.</summary>
		public static T GetObject<T>(this ISession session, string key)
		{
			var value = session.GetString(key);
			return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value, Settings);
		}
	}
}
