/*
 * Describes a task status for display and JSON. The localized name and button label come from XML,
 * and flags mark button use, comment need, and the initial, final, fixed and deadline-pause
 * states.
 */
using AlraNix.Common.Domain;
using System.Xml.Linq;
using Newtonsoft.Json;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class StatusView : IEntity
    {
        public int Id { get; set; }

        public string Name
        {
            get
            {
                return NameXml.GetCurrentLanguageText();
            }
        }

        /// <summary>
        /// Hidden from Newtonsoft JSON, so clients get the computed Name string instead of the XML.
        /// </summary>
        [JsonIgnore]
        public XElement NameXml { get; set; }

        [JsonIgnore]
        public XElement ButtonNameXml { get; set; }

        public string ButtonName
        {
            get
            {
                return ButtonNameXml.GetCurrentLanguageText();
            }
        }

        public bool IsButton { get; set; }

        /// <summary>
        /// Nullable, leaving a third state besides required and not required.
        /// </summary>
        public bool? IsCommentRequired { get; set; }

        public bool IsExternal { get; set; }

        public bool IsConcurrence { get; set; }

        public int? SortOrder { get; set; }

        public string Image16 { get; set; }

        public string Image24 { get; set; }

        public bool IsFinal { get; set; }

        public bool IsInitial { get; set; }

        public bool IsFixed { get; set; }

        public bool IsDeadlineAccountingPaused { get; set; }
    }
}
