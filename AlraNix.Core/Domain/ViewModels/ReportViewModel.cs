/*
 * Bundles typed report parameters with table data and the run outcome; Filter is read through
 * TableData and is null without it, and SavedStateModel starts as a new instance.
 */
using System;
using AlraNix.Common.Filter;

namespace AlraNix.Domain.ViewModels
{
    public class ReportViewModel <TReportParam> where TReportParam : ReportParam
    {
        public IFilter Filter => TableData?.Filter;
        public TReportParam Param { get; set; }
        public TableData TableData { get; set; }
        public string TokenData { get; set; }
        public bool IsPause { get; set; }
        public bool IsSuccess { get; set; }
        public Exception Exception { get; set; }
        public SavedStateViewModel SavedStateModel { get; set; } = new SavedStateViewModel();
    }
}
