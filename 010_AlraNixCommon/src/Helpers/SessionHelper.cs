using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace AlraNix.Common.Helpers
{
	public static class SessionHelper
	{
		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			TypeNameHandling = TypeNameHandling.Auto
		};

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
