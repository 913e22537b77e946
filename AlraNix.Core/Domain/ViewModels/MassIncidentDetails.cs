/*
 * Holds one mass-incident row for display: ids, icons, executors, deadline, creation time and a
 * visited flag. StatusName and PriorityName are recomputed on each read from the stored XElement
 * values via LINQHelper.GetCurrentLanguageText, so setting the Xml properties is enough.
 */
using System;
using System.Xml.Linq;

using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
	public class MassIncidentDetails
	{
		public int ServiceId { get; set; }

		public int Id { get; set; }

		public string StatusName => LINQHelper.GetCurrentLanguageText(StatusNameXml);

		public string PriorityName => LINQHelper.GetCurrentLanguageText(PriorityNameXml);

		public XElement PriorityNameXml { get; set; }

		public string PriorityIcon { get; set; }

		public string StatusIcon { get; set; }

		public XElement StatusNameXml { get; set; }

		public int StatusId { get; set; }

		public string Name { get; set; }
		public string Executors { get; set; }
		public string ExecutorGroup { get; set; }
		public DateTime? Deadline { get; set; }

		public DateTime Created { get; set; }

		public bool Visited { get; set; }
		public bool NoExecutors { get; set; } = false;
	}
}
