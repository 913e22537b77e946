/*
 * Turns a query into a DataTable laid out by a TableState and then computes decimal totals keyed
 * by string from the query, the table and the state.
 */
using AlraNix.Common.Table;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public interface ITableDataService
    {
        /// <summary>
        /// TDataContext must be an EF Core DbContext. formatRow gets a source object, the state and
        /// the excel flag and returns a NameValueCollection. The optional rowAdded callback gets
        /// the context, the state, the source object and the DataRow.
        /// </summary>
        DataTable GetDataTable<TDataContext>(TDataContext dc, IQueryable query, TableState tableState, bool excel, 
                                            Func<object, TableState, bool, NameValueCollection> formatRow, 
                                            Action<TDataContext, TableState, object, DataRow> rowAdded = null) where TDataContext : DbContext;
        IDictionary<string, decimal> CalculateTotal(IQueryable query, DataTable dt, TableState tableState);
    }
}
