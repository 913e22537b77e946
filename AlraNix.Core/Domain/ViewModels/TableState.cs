/*
 * Holds per-table UI state keyed by controller and action: raw request values, columns, paging,
 * filter and search settings. The constructor fills every collection except FixedColumns and sets
 * PageSize to 50, so those members are non-null unless a caller replaces them. Column views are
 * derived on demand from the private list, so changes made through Columns show up in
 * VisibleColumns and SystemColumns at the next read.
 */
using System.Linq;
using System.Collections.Specialized;
using System.Collections.Generic;
using AlraNix.Common.Filter;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class TableState
    {
        private readonly string _controllerName;
        private readonly string _actionName;
        /// <summary>
        /// The reference is readonly; callers change columns through the Columns getter, which
        /// returns this same list.
        /// </summary>
        private readonly List<Column> _columns;

        public TableState(string controllerName, string actionName)
        {
            State = new NameValueCollection();
            _controllerName = controllerName;
            _actionName = actionName;
            _columns = new List<Column>();
            FilterIndependentKeys = new List<string>();
            TempSearchValues = new List<SearchTaskTempModel>();
            SearchFilter = new Dictionary<string, List<object>>();
            PageSize = 50;
        }

        public string PrimaryKey { get; set; }

        public bool SaveFilter { get; set; }
        
        public bool HasExcel { get; set; }

        public bool HasRowClass { get; set; }

        public NameValueCollection State { get; set; }

        public string ControllerName
        {
            get { return _controllerName; }
        }

        public string ActionName
        {
            get { return _actionName; }
        }

        public List<Column> Columns
        {
            get { return _columns; }
        }

        public Column[] VisibleColumns
        {
            // Builds a new array on each read; OrderBy is stable, so columns with equal Order keep
            // their list order.
            get { return _columns.Where(c => c.Visible).OrderBy(c => c.Order).ToArray(); }
        }

        public Column[] SystemColumns
        {
            // Keeps list order, unlike VisibleColumns, and ignores Visible.
            get { return Columns.Where(c => c.IsSystem).ToArray(); }
        }

        /// <summary>
        /// Not set by the constructor, so it is null until assigned.
        /// </summary>
        public Column[] FixedColumns { get; set; }

        public IList<string> FilterIndependentKeys { get; set; }

        public int Page { get; set; }

        public int PageSize { get; set; }

        public bool FilterApplied { get; set; }
        
        public bool ColumnsChanged { get; set; }
        
        public bool SearchFilterApplied { get; set; }

        public int? StateId { get; set; }

        public bool Reset { get; set; }

        public string SearchString { get; set; }

        public bool SaveFromPopup { get; set; }

        public SaveStateFilterView SaveFilterParams { get; set; }

        public Dictionary<string, List<object>> SearchFilter { get; set; }

        public string SearchWords { get; set; }

        public List<SearchTaskTempModel> TempSearchValues { get; set; }

        public bool IsSearchWithoutFilter { get; set; }

        public bool IsLikeSearch { get; set; }

        /// <summary>
        /// A bool flag, separate from the integer Count below.
        /// </summary>
        public bool TotalCount { get; set; }

        public int Count { get; set; }

        public bool PageSizeChanged { get; set; }

        public bool IsCommonFilter { get; set; }
    }
}
