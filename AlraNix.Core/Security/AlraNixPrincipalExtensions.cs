namespace AlraNix.Security
{
    public static class AlraNixPrincipalExtensions
    {
        /// <summary>Text of a "Class.Key" resource code in the current language; any other text comes back as it is.</summary>
        public static string ResolveLocalizationCode(this IAlraNixPrincipal principal, string code)
        {
            var keys = code?.Split('.');
            return keys?.Length == 2 && keys[0].Length > 0 && keys[1].Length > 0 ? ResourceHelper.GeneralResource(keys[0], keys[1], code) : code;
        }
    }
}
