/*
 * Carries the users and the service name shown in an escalation dialog.
 */
using AlraNix.Common.Helpers;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels
{
    public class EscalationDialogViewModel
    {
        public UserView[] Users { get; set; }
        /// <summary>
        /// Read-only. It is recomputed from ServiceNameXml in the current language on every read.
        /// </summary>
        public string ServiceName { get => LINQHelper.GetCurrentLanguageText(ServiceNameXml); }
        public XElement ServiceNameXml { get; set; }
    }
}
