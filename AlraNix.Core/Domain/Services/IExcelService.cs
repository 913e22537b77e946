/*
 * Exports a DataTable into a MemoryStream, using only the given visible columns and a map of
 * decimal totals keyed by string.
 */
using AlraNix.Common.Table;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;

namespace AlraNix.Domain.Services
{
    public interface IExcelService
    {
        MemoryStream ExportTable(DataTable dt, Column[] visibleColumns, IDictionary<string, decimal> total);
    }
}
