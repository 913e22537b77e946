/*
 * Describes a main field: its int MainField code, alias, default and optional custom name, hint
 * and default value.
 */
using AlraNix.Domain.Models;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class MainFieldView
    {
        public int MainField { get; set; }
        public string Alias { get; set; }
        public string DefaultName { get; set; }
        public string? CustomName { get; set; }
        public string Hint { get; set; }
        public string DefaultValue { get; set; }
    }
}
