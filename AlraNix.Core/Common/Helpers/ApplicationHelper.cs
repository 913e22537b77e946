/*
 * Builds a name prefix from the hosting environment's application name: the part after the last
 * '/', or the whole name when there is none, followed by an underscore.
 */
using AlraNix.Helpers;


namespace AlraNix.Common.Helpers
{
    public static class ApplicationHelper
    {
        public static string GetAppName()
        {
            var virtualPath = AppServicesHelper.HostingEnvironment.ApplicationName;
            //получим части пути
            int separatorIndex = virtualPath.LastIndexOf('/');
            string appName = virtualPath;
            // For example, "apps/shop" gives "shop_", and "shop" with no slash gives "shop_".
            if (separatorIndex >= 0)
            {
                appName = virtualPath.Substring(separatorIndex + 1);// '/' = 1 байт
            }
            appName += "_";//+ подчеркивание
            return appName;
        }
    }
}
