/*
 * Projects an Evaluation entity to its id and XML name. Name resolves the current-language text on
 * every read, and NameXml is left out of JSON.
 */
using AlraNix.Common.Domain;
using Newtonsoft.Json;
using System.Xml.Linq;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
	public class EvaluationView : IEntity
	{
		/// <summary>
		/// CommentRequired is not copied from the entity, so it starts as false.
		/// </summary>
		public EvaluationView(Models.Evaluation e) { Id = e.Id; NameXml = e.NameXml; }

		public int Id { get; set; }
		public string Name { get { return this.NameXml.GetCurrentLanguageText(); } }

		[JsonIgnore]
		public XElement NameXml { get; set; }

		public bool CommentRequired { get; set; }
	}
}
