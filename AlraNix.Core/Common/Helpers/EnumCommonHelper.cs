/*
 * Builds, once at type initialization, a HtmlSymbol value combining every defined member by
 * bitwise OR.
 */
using System.Linq;
using AlraNix.Common.Enums;
namespace AlraNix.Common.Helpers
{
    public static class EnumCommonHelper
    {
        public static readonly HtmlSymbol AllHtmlSymbol = ((HtmlSymbol[])System.Enum.GetValues(typeof(HtmlSymbol))).Aggregate((f, s) => f | s);
    }
}
