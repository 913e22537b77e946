/*
 * Adds a raw XML name whose setter also fills Name with the current-language text; the raw XML is
 * kept out of JSON output.
 */
using Newtonsoft.Json;
using AlraNix.Domain.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class IdNameXml : IdNameParentId
    {
        private string _NameXml;

        [JsonIgnore]
        public string NameXml
        {
            get
            {
                return _NameXml;
            }
            set
            {
                _NameXml = value;
                Name = Common.Helpers.LINQHelper.GetCurrentLanguageText(_NameXml.ToXElement());
            }
        }
    }
}
