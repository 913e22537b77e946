using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using AlraNix.Helpers;

namespace AlraNix.API.Toolkit.Helpers
{
    /// <summary>Absolute URLs of the site and of its image folders (wwwroot/img/...).</summary>
    public static class ApiUrlHelper
    {
        public static string GetBaseUrl()
        {
            var request = AppServicesHelper.HttpContext_Current?.Request;
            return request == null ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public static string GetTaskTypesImageFolderUrl(string baseUrl) => baseUrl + "img/tasktypes/";

        public static string GetStatusesImageFolderUrl(string baseUrl) => baseUrl + "img/statuses/";

        public static string GetPrioritiesImageFolderUrl(string baseUrl) => baseUrl + "img/priorities/";

        public static string GetAssetTypesImageFolderUrl(string baseUrl) => baseUrl + "img/assets/";
    }

    public static class QueryableExtensions
    {
        /// <summary>Projects the named settable properties of T (other names are skipped) into a dynamic object.</summary>
        public static IQueryable<object> SelectDynamic<T>(this IQueryable<T> source, IEnumerable<string> fields)
        {
            var names = fields.Where(f => typeof(T).GetProperty(f)?.CanWrite == true).Distinct();
            return source.Select($"new({string.Join(",", names)})").Cast<object>();
        }
    }
}
