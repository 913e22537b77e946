/*
 * Wraps a list of Macros entries under one property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using AlraNix.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class SettingsMacros
    {
        public List<Macros> macroses { get; set; }
    }
}
