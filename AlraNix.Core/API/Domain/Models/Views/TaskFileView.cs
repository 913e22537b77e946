/*
 * A task file as optional raw byte content and a name.
 */
#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskFileView
    {
        public byte[]? Content { get; set; }
        public string? Name { get; set; }
    }
}
