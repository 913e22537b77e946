namespace AlraNix.Domain
{
    /// <summary>
    /// Export template kinds, the Id of ExportTemplateType; the template list opens on Tasks (1).
    /// </summary>
    public enum ExportTemplateTypeEnum
    {
        Tasks = 1,
        Assets = 2,
        Users = 3,
        Companies = 4
    }
}
