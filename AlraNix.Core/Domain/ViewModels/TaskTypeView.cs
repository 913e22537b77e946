/*
 * Read model of a task type for lists and JSON output. Name and Description are computed from
 * stored XML through LINQHelper.GetCurrentLanguageText, and the XML elements themselves are left
 * out of Newtonsoft serialization.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeView : IEntity
    {
        public int Id { get; set; }

        public string Name => LINQHelper.GetCurrentLanguageText(NameXml);

        [JsonIgnore] public XElement NameXml { get; set; }

        public string Image16 { get; set; }

        public IEnumerable<TaskTypeFieldView> TaskTypeFields { get; set; }

        [JsonIgnore] public XElement DescriptionXml { get; set; }

        public int? SortOrder { get; set; }
        // Controller, для того, чтобы хинты "Создать заявку" производили переход на нужный контроллер

        public string Controller { get; set; }

        public bool IsStandart { get; set; }

        public string Description => LINQHelper.GetCurrentLanguageText(DescriptionXml);

        /// <summary>
        /// The setter is internal, so only code in this assembly can set the archived flag.
        /// </summary>
        public bool IsArchive { get; internal set; }
    }
}
