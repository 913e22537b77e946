namespace AlraNix.Domain.Services
{
    /// <summary>
    /// The OpenXml Excel export (NewExcelService) as taken by the report services.
    /// </summary>
    public interface INewExcelService : IExcelService
    {
    }
}
