using System;
using System.Globalization;
using System.Xml;

namespace AlraNix.Common.Helpers
{
	public static class XmlUtils
	{
		public static string AttributeValue(XmlNode node, string name)
		{
			return node?.Attributes?[name]?.Value;
		}

		/// <summary>The text of the child node name, or defaultValue when there is none.</summary>
		public static string NodeValue(XmlNode node, string name, string defaultValue = null)
		{
			return node?.SelectSingleNode(name)?.InnerText ?? defaultValue;
		}

		public static XmlElement AppendElement(XmlNode parent, string name, string value = null)
		{
			var element = (parent.OwnerDocument ?? (XmlDocument)parent).CreateElement(name);
			if (value != null) element.InnerText = value;
			parent.AppendChild(element);
			return element;
		}

		public static void AppendAttribute(XmlElement element, string name, object value)
		{
			element.SetAttribute(name, value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
		}
	}
}
