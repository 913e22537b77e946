/*
 * Contract for a report over one entity type with its own parameter type. GetViewModel and Init
 * build a ReportViewModel from a TableState. CreateFilterConditions and GetInitFilter produce
 * Filter objects for the entity. ConvertQueryToResult reshapes an entity query, and Table and
 * Excel turn the view model into table data or a stream. ExcelByAgent builds a stream from a
 * FilterNotificationRule instead.
 */
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// The constraints require TEntity to be a class implementing IEntity and TReportParam to be a
    /// ReportParam, each with a public parameterless constructor, so implementations can create
    /// them with new().
    /// </summary>
    public interface IReportService<TEntity, TReportParam> where TEntity : class, IEntity, new() where TReportParam : ReportParam, new()
    {
        string ExcelFileName { get; }
        /// <summary>
        /// A settable delegate that returns a Task, so its handler can be awaited. Its nine
        /// arguments are two nullable ints, an object, three bools, a string, an object and an
        /// Exception.
        /// </summary>
        Func<int?, int?, object, bool, bool, bool, string, object, Exception, System.Threading.Tasks.Task> ProgressEvent { get; set; }
        /// <summary>
        /// Returns a non-generic IQueryable, so the element type of the result can differ from
        /// TEntity.
        /// </summary>
        Task<IQueryable> ConvertQueryToResult(AlraNixDataContext dc, ReportViewModel<TReportParam> vm, IQueryable<TEntity> query, IAlraNixPrincipal principal);
        Filter<TEntity> CreateFilterConditions(AlraNixDataContext dc, bool render, IAlraNixPrincipal principal);

        /// <summary>
        /// Unlike ExcelByAgent, this overload needs a view model and a principal.
        /// </summary>
        Task<MemoryStream> Excel(AlraNixDataContext dc, ReportViewModel<TReportParam> vm, IAlraNixPrincipal principal);
        Task<Filter<TEntity>> GetInitFilter(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal, bool isEmpty = false);
        ReportViewModel<TReportParam> GetViewModel(AlraNixDataContext dc, TableState tableState, IEnumerable<SavedState> savedStates, IAlraNixPrincipal principal, bool isExcel = false);
        Task<ReportViewModel<TReportParam>> Init(AlraNixDataContext dc, TableState tableState, ReportViewModel<TReportParam> vm, IAlraNixPrincipal principal, bool isExcel = false);
        Task<TableData> Table(AlraNixDataContext dc, ReportViewModel<TReportParam> vm, IAlraNixPrincipal principal, bool isExcel = false);
        /// <summary>
        /// Takes neither a view model nor a principal, only the rule.
        /// </summary>
        Task<MemoryStream> ExcelByAgent(AlraNixDataContext dc, FilterNotificationRule rule);
    }
}
