using Microsoft.AspNetCore.Http;
using System.Reflection;
using AlraNix.Common.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AlraNix.Common.Helpers
{
	public static class SessionHelper
	{
		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			TypeNameHandling = TypeNameHandling.Auto,
			Error = (s, e) => e.ErrorContext.Handled = true,
			ContractResolver = new NoNavigations()
		};

		/// <summary>Entities go in without their navigation properties (a lazy proxy would pull in the whole database).</summary>
		public class NoNavigations : DefaultContractResolver
		{
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				var t = p.PropertyType.IsGenericType ? p.PropertyType.GetGenericArguments()[0] : p.PropertyType;
				if (typeof(IEntity).IsAssignableFrom(t)) p.ShouldSerialize = _ => false;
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
