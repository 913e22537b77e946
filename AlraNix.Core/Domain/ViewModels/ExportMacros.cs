using System;
using System.Collections.Generic;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Additional field values of an export template, by field id; Macross is the regex of the
    /// macro, e.g. "extendedUserField{[0-9]+}".
    /// </summary>
    public class AdditionalFieldMacros
    {
        public string Macross { get; set; }
        public Dictionary<int, string> AdditionalFieldValues { get; set; }
    }

    /// <summary>
    /// A macro replaced at replacement time by Replacer(macro text, data context, task).
    /// </summary>
    public class ParametricTaskMacros
    {
        public string Macros { get; set; }
        public AlraNixDataContext DataContext { get; set; }
        public Task Task { get; set; }
        public Func<string, AlraNixDataContext, Task, string> Replacer { get; set; }
    }
}
