using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System;
using System.Threading.Tasks;

namespace AlraNix.Domain.ReportModels
{
        /// <summary>
        /// Модель представления для отчета о выполненных заявках
        /// </summary>
        public class TaskReportViewModel : TaskDetails
        {
                /// <summary>
                /// Путь в дереве групп
                /// </summary>
                public string GroupPath { get; set; }

                /// <summary>
                /// Xml название группы
                /// </summary>
                public string GroupNameXml { get; set; }

                /// <summary>
                /// Id из плоского групповой структуры
                /// </summary>
                public int? GroupId { get; set; }

                /// <summary>
                /// Создан на последнем или текущем уровне
                /// </summary>
                public DateTime? GroupDate { get; set; }

                public AlraNix.Domain.Models.Task Task { get; set; }

                /// <summary>
                /// Название группы
                /// </summary>
                public string GroupName
                {
                        get
                        {
                                // Only text that looks like XML, starting with '<' and ending with
                                // '>' after trimming, is treated as localized markup; anything
                                // else is returned unchanged.
                                if (GroupNameXml != null && GroupNameXml.Trim().StartsWith("<") && GroupNameXml.Trim().EndsWith(">"))
                                        return LINQHelper.GetCurrentLanguageText(GroupNameXml);
                                return GroupNameXml;
                        }
                }

                /// <summary>
                /// Depth counted as the number of '|' separators in GroupPath, e.g. "1|4|9" is
                /// level 2; null gives 0.
                /// </summary>
                public int Level
                {
                        get
                        {
                                if(GroupPath == null)
                                        return 0;
                                return GroupPath.Length - GroupPath.Replace("|", "").Length;
                        }
                }

        }

}
