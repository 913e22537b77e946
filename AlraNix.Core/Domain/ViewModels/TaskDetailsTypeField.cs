/*
 * Returns a task field's raw value as text, resolving XML-looking values to current-language text.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;

namespace AlraNix.Domain.ViewModels;

public class TaskDetailsTypeField
{
    public int FieldId { get; set; }
    public FieldType FieldType { get; set; }
    public object? Value { get; set; }
    public string? ColumnId { get; set; }

    public string GetValue()
    {
        var value = Value?.ToString() ?? "";

        // A leading '<' triggers XML parsing; a null parse or lookup falls back to the raw string.
        if (value is { Length: > 0 } && value[0] == '<')
            return XElementExtensions
                .ToXElement(value)?
                .GetCurrentLanguageText() ?? value;

        return value;
    }
}
