/*
 * Carries a DataTable of rows with its TableState, filter, search string, two string-to-decimal
 * total maps and the page counters required by IPagination. It has no logic, so callers must keep
 * Page, PageSize, Count and PageCount consistent.
 */
using System.Data;
using System.Collections.Generic;
using AlraNix.Common.Filter;

namespace AlraNix.Domain.ViewModels
{
    public class TableData: IPagination
    {
        public TableState TableState { get; set; }

        public DataTable Data { get; set; }

        public IFilter Filter { get; set; }

        public IDictionary<string, decimal> Total { get; set; }

        public IDictionary<string, decimal> AllTotal { get; set; }

        public string SearchString { get; set; }
        
        public int Page { get; set; }
        
        public int PageSize { get; set; }
        
        public int Count { get; set; }
        
        public int PageCount { get; set; }
        
        public int CountOnPage { get; set; }
        
        public int PageScopeStart { get; set; }
        
        public int PageScopeEnd { get; set; }

        /// <summary>
        /// A bool flag, separate from the integer Count above.
        /// </summary>
        public bool TotalCount { get; set; }

        public bool LargerThanScope { get; set; }
    }
}
