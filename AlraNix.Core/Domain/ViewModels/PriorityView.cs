/*
 * Holds a priority whose Name and Description are not stored but computed on every read by passing
 * the XML elements to LINQHelper.GetCurrentLanguageText. It also builds the fixed low, normal and
 * high mail priority choices.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
	/// <summary>
	/// Priority with names and descriptions localized from XML.
	/// </summary>
	public class PriorityView : IEntity
	{
		public int Id { get; set; }

        public string Name { 
            get { return LINQHelper.GetCurrentLanguageText(NameXml); }
        }

		/// <summary>
		/// Excluded from JSON, so serialized output carries the computed Name text rather than the
		/// raw XML.
		/// </summary>
		[JsonIgnore]
		public XElement NameXml { get; set; }

		public string Image16 { get; set; }

		[JsonIgnore]
		public XElement DescriptionXml { get; set; }

		public string Description
		{
			get
			{
				return LINQHelper.GetCurrentLanguageText(DescriptionXml);
			}
		}

		/// <summary>
		/// Mail priorities for a drop-down: values 0 low, 1 normal, 2 high.
		/// </summary>
		public static List<MailPriorityView> MailPriorities()
        {
			// A new list is built on each call, so the labels come from the resource lookup at
			// that moment.
			return new List<MailPriorityView> {
				new MailPriorityView { text = AlraNix.ResourceHelper.GeneralResource("Priority.LowPriority"), value = 0 },
				new MailPriorityView { text = AlraNix.ResourceHelper.GeneralResource("Priority.NormalPriority"), value = 1 },
				new MailPriorityView { text = AlraNix.ResourceHelper.GeneralResource("Priority.HighPriority"), value = 2 }};
		}
    }

    public class MailPriorityView
    {
        public string text { get; set; }
        public int value { get; set; }
    }
}
