/*
 * Minimal pair of an int id and an optional name.
 */
#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class HintView
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}
