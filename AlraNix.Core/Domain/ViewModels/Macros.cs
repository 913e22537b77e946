/*
 * A macro with Russian and English names, a value and a type list; GetName picks one of the names
 * by language.
 */
using System.Collections.Generic;
using System.Web;
using AlraNix.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class Macros
    {
        public string nameRu { get; set; }
        public string nameEn { get; set; }

        private string _value { get; set; }

        /// <summary>
        /// Reads are HTML-encoded but writes store raw text, so copying value into value encodes
        /// twice: "a&amp;b" reads back as "a&amp;amp;b".
        /// </summary>
        public string value
        {
            get
            {
                return HttpUtility.HtmlEncode(_value);
            }

            set { _value = value; }
        }

        public List<TypeMacros> type { get; set; }

		public string GetName(string language)
		{
			LanguageEnum cultureForDefinition;
			LanguageEnum cultureName;
			System.Enum.TryParse(language, true, out cultureName);
			System.Enum.TryParse(language, false, out cultureForDefinition);
			// Only a case-insensitive parse result of LanguageEnum.Ru selects nameRu; any other
			// result gives nameEn.
			if (cultureName != LanguageEnum.Ru)
				return nameEn;
			else
				return nameRu;
		}
	}
}
