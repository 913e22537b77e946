/*
 * Builds a typed field value from an XML element's DataTypeId, Value and FieldId attributes, or an
 * empty Undefined value by default.
 */
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels;

public class TaskTypeFieldValue
{
    public FieldType DataType { get; set; }
    public string Value { get; set; }
    public int FieldId { get; set; }

    public TaskTypeFieldValue()
    {
        DataType = FieldType.Undefined;
        Value = string.Empty;
    }

    public TaskTypeFieldValue(XElement value)
    {
        if (!value.HasAttributes)
        {
            DataType = FieldType.Undefined;
            Value = string.Empty;

            return;
        }

        // An absent or non-numeric DataTypeId leaves 0, which is cast to FieldType.
        int.TryParse((string?)value.Attribute("DataTypeId"), out var dataTypeId);
        DataType = (FieldType)dataTypeId;

        Value = (string?)value.Attribute("Value");

        // FieldId is read only for File fields; otherwise it stays 0.
        if (DataType == FieldType.File)
        {
            int.TryParse((string?)value.Attribute("FieldId"), out var fieldId);
            FieldId = fieldId;
        }
    }
}
