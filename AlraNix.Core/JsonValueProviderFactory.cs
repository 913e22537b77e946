/*
 * For JSON requests, reads the whole body once and turns a top-level JSON object into a
 * case-insensitive key map. It then registers a value provider that serves those values to model
 * binding. Buffering the body and rewinding it keeps it readable for later consumers.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

public class JsonValueProviderFactory : IValueProviderFactory
{
    public async Task CreateValueProviderAsync(ValueProviderFactoryContext context)
    {
        if (context == null)
            throw new System.ArgumentNullException("context");

        string jsonContentType = context.ActionContext.HttpContext.Request.Headers["Content-Type"].FirstOrDefault();

        // Uses StartsWith so that "application/json; charset=utf-8" also matches.
        if (jsonContentType != null && jsonContentType.StartsWith("application/json", System.StringComparison.OrdinalIgnoreCase))
        {
            // Include the content in request stream
            context.ActionContext.HttpContext.Request.EnableBuffering();

            // leaveOpen is true so that disposing the reader does not close the request body,
            // which is rewound below.
            using (var reader = new StreamReader(context.ActionContext.HttpContext.Request.Body, Encoding.UTF8, false, 1024, true))
            {
                var jsonBody = await reader.ReadToEndAsync();

                var jsonToken = JsonConvert.DeserializeObject<JToken>(jsonBody);
                // Only a top-level object becomes a map; an array or primitive body gives null,
                // and the provider then serves nothing. Nested objects and arrays stay as JObject
                // and JArray values.
                var valueProviderResultValuesDictionary = (jsonToken as JObject)?.ToObject<Dictionary<string, object>>();

                // Rewind the request stream so it can be read again
                context.ActionContext.HttpContext.Request.Body.Seek(0, SeekOrigin.Begin);

                var valueProvider = new JsonValueProvider(valueProviderResultValuesDictionary);
                context.ValueProviders.Add(valueProvider);
            }
        }
    }
}

public class JsonValueProvider : IValueProvider
{
    private Dictionary<string, object> _values;

    public JsonValueProvider(Dictionary<string, object> values)
    {
        if (values != null)
        {
            _values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            _values = new Dictionary<string, object>();
        }
    }

    #region IValueProvider implementation
    /// <summary>
    /// Matches whole keys only, so dotted prefixes for nested members are never found.
    /// </summary>
    public bool ContainsPrefix(string prefix)
    {
        return _values.ContainsKey(prefix);
    }

    public ValueProviderResult GetValue(string key)
    {
        if (!_values.TryGetValue(key, out var value))
        {
            return ValueProviderResult.None;
        }

        if (value is JArray valueArray)
        {
            // Arrays become one string per element, which lets collection parameters bind. Other
            // values, including nested objects, are passed as their ToString text.
            return new ValueProviderResult(valueArray.Select(s => s.ToString()).ToArray());
        }

        return new ValueProviderResult(value?.ToString());
    }
    #endregion
}
