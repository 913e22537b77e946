namespace AlraNix.Domain.Models
{
    /// <summary>Main company attributes kept as custom fields; the value is CompanyField.CustomFieldId.</summary>
    public enum CompanyCustomAttributeType
    {
        Address = 1,
        Email = 2,
        Comment = 3
    }
}
