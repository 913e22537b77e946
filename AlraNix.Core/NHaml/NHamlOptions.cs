using System.Globalization;

namespace NHaml
{
    public class NHamlOptions
    {
        public NHamlOptions(string culture) => Culture = CultureInfo.GetCultureInfo(culture);

        public CultureInfo Culture { get; }
    }
}
