/*
 * Wraps a report service so that a report table can be filled in the background while the client
 * watches its progress. GetViewModel loads the user's saved table states and builds the report
 * view model, which is kept in the instance field _reportViewModel. Table initialises the report
 * and caches the model under its TokenData. It then fills the data on a separate task with its own
 * data context and returns at once, and progress is pushed to the SignalR group named by that
 * token. BreakByToken, ContinueByToken, CheckSuccessByToken and Excel later look up the cached
 * model by token. The request thread and the background task share the model instance and
 * _isExcel.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Table;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;











namespace AlraNix.Domain.Services
{
    public class BaseReportTableService<TEntity, TReportParam> : IReportTableService<TEntity, TReportParam>
        where TEntity : class, Common.Domain.IEntity, new()
        where TReportParam : AlraNix.Domain.ViewModels.ReportParam, new()
    {
        /// <summary>
        /// Set only by GetViewModel; the progress handler reads it to decide how many hub messages
        /// to send.
        /// </summary>
        protected bool _isExcel;
        protected AlraNixDataContext _dc;
        protected IQueryable<TEntity> _queryBeforePaginate;
        protected readonly ITableStateService _tableStateService;
        protected readonly TableDataService _tableDataService;
        protected readonly IExcelService _excelService;
        protected ReportViewModel<TReportParam> _reportViewModel;
        protected IHubContext<PushNotifyHub> _hub;
        protected Func<object, TableState, bool, System.Collections.Specialized.NameValueCollection> FormatRow;


        protected IReportService<TEntity, TReportParam> _service;

        protected ILogger _logger;

        public virtual string ExcelFileName
        {
            get
            {
                return _service.ExcelFileName;

            }
        }

        private IMemoryCache _cache;
        /// <summary>
        /// Resolved from the application service provider on first access and then reused by this
        /// instance.
        /// </summary>
        protected IMemoryCache Cache
        {
            get
            {
                _cache = _cache ?? AppServicesHelper.Services.GetService<IMemoryCache>();

                return _cache;
            }
        }

        protected virtual ReportViewModel<TReportParam> GetViewModelCache(string token)
        {
            return Cache.Get<ReportViewModel<TReportParam>>(token);
        }

        public virtual void ClearViewModelCache(string token)
        {
            Cache.Remove(token);
        }

        /// <summary>
        /// Key is the class name plus the user id plus the database name from the header; the entry
        /// is committed when the using block disposes it and expires after one hour without access.
        /// </summary>
        protected virtual void SetViewModelCache(IAlraNixPrincipal principal, ReportViewModel<TReportParam> model)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            using (var entry = Cache.CreateEntry(this.GetType().Name + identity.Id.ToString() + AppServicesHelper.GetDbNameFromXHeader()))
            {
                entry.SetValue(model).SetSlidingExpiration(TimeSpan.FromHours(1));
            }
        }


        public BaseReportTableService(AlraNixDataContext dc,
            ITableStateService tableStateService,
            IExcelService excelService,
             IReportService<TEntity, TReportParam> service,
             IHubContext<PushNotifyHub> hub,
             ILogger<BaseReportTableService<TEntity, TReportParam>> logger)
        {

            _tableStateService = tableStateService;
            _tableDataService = new TableDataService();
            _dc = dc;
            _excelService = excelService;
            _hub = hub;
            _service = service;
            _logger = logger;
        }

        /// <summary>
        /// Saved states are looked up by controller name, user id and role id; the result is stored
        /// in _reportViewModel so that Table reuses it.
        /// </summary>
        public virtual ReportViewModel<TReportParam> GetViewModel(TableState tableState, IAlraNixPrincipal principal, bool isExcel = false)
        {
            _isExcel = isExcel;
            var identity = principal.Identity as IAlraNixIdentity;
            var savedStates = _tableStateService.GetSavedStates<AlraNixDataContext>(_dc, tableState.ControllerName, identity.Id, identity.RoleId);

            _reportViewModel = _service.GetViewModel(_dc, tableState, savedStates, principal, isExcel);

            return _reportViewModel;
        }

        public virtual async Task<TableData> Table(TableState tableState, IAlraNixPrincipal principal, bool isExcel = false)
        {
            // The model is only built when none exists yet, so a second call on the same instance
            // keeps the first model even if tableState differs.
            if (_reportViewModel == null)
                GetViewModel(tableState, principal, isExcel);

            await _service.Init(_dc, tableState, _reportViewModel, principal, isExcel);

            // The outcome fields are reset and the model is cached under its token before the fill
            // starts, so token lookups see this run rather than an earlier one.
            _reportViewModel.IsSuccess = false;
            _reportViewModel.Exception = null;
            Cache.Set(_reportViewModel.TokenData, _reportViewModel);
            // Screen runs start paused so the client can call ContinueByToken before data is
            // filled; Excel runs are not paused.
            _reportViewModel.IsPause = !isExcel;


            // These values are captured before Task.Run so the background context targets the same
            // database as the request; the token is kept because BreakByToken may later null
            // TokenData on the shared model.
            var conString = AlraNixDataContext.ConnectionString;
            var prefixFromXHeader = AppServicesHelper.GetDbNameFromXHeader();
            var reportToken = _reportViewModel.TokenData;

            var task = Task.Run(async () =>
            {
                using (var dc = new AlraNixDataContext(conString, false, prefixFromXHeader))
                {
                    dc.CommandTimeout = 180;
                    // Waits at most 20 × 200 ms = 4 s; it leaves early once IsPause is cleared and
                    // continues the fill either way.
                    for (var i = 0; i < 20 && _reportViewModel.IsPause; i++)
                    {
                        await Task.Delay(200);
                    }

                    _service.ProgressEvent = _service_ProgressEvent;

                    try
                    {
                        await _service.Table(dc, _reportViewModel, principal, isExcel);
                    }
                    catch (Exception ex)
                    {
                        // Builds one text from the outer message and each inner message, joined by
                        // " \n ", with the transient-failure phrase removed from each.
                        var excetionMessage = ex.Message.Replace("An exception has been raised that is likely due to a transient failure.", "");

                        for (var qq = ex.InnerException; qq != null; qq = qq.InnerException)
                        {
                            excetionMessage += " \n " + qq.Message.Replace("An exception has been raised that is likely due to a transient failure.", "");
                        }

                        _reportViewModel.Exception = ex;
                        // The exception is always stored on the model, but only screen runs send
                        // it to the client.
                        if (!isExcel)
                            await _service_ProgressEvent(Message: excetionMessage, exception: ex);
                        
                    }
                    
                    // Uses the captured token, so the cache entry is removed even after
                    // BreakByToken; Excel runs keep the entry for the later Excel(token) call.
                    if (reportToken != null && !isExcel)
                    {
                        ClearViewModelCache(reportToken);
                    }
                }
});

            // Returned before the background fill completes; rows arrive through the hub.
            return _reportViewModel.TableData;
        }

        /// <summary>
        /// Sends to the group named by TokenData, so nothing is sent once BreakByToken has nulled
        /// it; in Excel mode only success, error or message events are sent, not each cell.
        /// </summary>
        private async Task _service_ProgressEvent(int? RowPos = null, int? ColPos = null, object Value = null, bool Success = false, bool IsExcel = false, bool IsGroup = false, string Message = null, object Data = null, Exception exception = null)
        {
            if (_reportViewModel?.TokenData != null)
            {
                if (!_isExcel || Success || exception != null || Message != null) //чтобы не слать большое количестов отдельных запросов в signalR. Сообщение об изменении отправляется в конце обработки
                {
                    await _hub.Clients.Groups(_reportViewModel.TokenData).SendAsync("updatetabledata", new { RowPos, ColPos, Value, Success, IsExcel, IsGroup, Message, Stack = exception?.StackTrace, Data });
                }
            }
        }

        


        public virtual async Task<Filter<TEntity>> GetInitFilter(TableState tableState, IAlraNixPrincipal principal, bool isEmpty = false)
        {
            return await _service.GetInitFilter(_dc, tableState, principal, isEmpty);

        }

        /// <summary>
        /// Reads the model cached by an Excel-mode Table call, builds the stream and then removes
        /// the entry, so a second call with the same token finds no model.
        /// </summary>
        public virtual async Task<MemoryStream> Excel(string token, IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            var model = GetViewModelCache(token);
            var exStream = await _service.Excel(_dc, model, principal);
            ClearViewModelCache(token);
            return exStream;
        }

        /// <summary>
        /// Only clears the token on the cached model: the fill keeps running, but progress messages
        /// stop.
        /// </summary>
        public bool BreakByToken(string tokenreport)
        {
            var model = GetViewModelCache(tokenreport);

            if (model != null)
            {
                model.TokenData = null; //передумали фоновый процесс заполения отчета будет далее работать пока не создан excel файл или что-то подобное. Сам процесс прерыватся не будет
                return true;
            }
            return false;
        }

        public bool ContinueByToken(string tokenreport)
        {
            var model = GetViewModelCache(tokenreport);

            if (model != null)
            {
                model.IsPause = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for an unknown or expired token as well as for an unfinished run.
        /// </summary>
        public bool CheckSuccessByToken(string tokenreport)
        {
            var model = GetViewModelCache(tokenreport);
            return model != null && model.IsSuccess;
        }



        /// <summary>
        /// Default leaves the query unchanged for derived services to override.
        /// </summary>
        public virtual IQueryable<AlraNix.Domain.Models.Task> FilterByTaskList(IQueryable<AlraNix.Domain.Models.Task> query, TableState tableState)
        {
            return query;
        }

        /// <summary>
        /// The base filter's AND and OR conditions are merged (Union drops duplicates), and only
        /// those whose GroupName equals additionalkey are kept.
        /// </summary>
        public virtual List<IFilterCondition> GetAditionalFilterByName(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal, string additionalkey)
        {
            var baseFilter = _service.CreateFilterConditions(dc, true, principal);

            return baseFilter.Conditions.Union(baseFilter.OrConditions).Where(x => x.GroupName == additionalkey).ToList();
        }

    }

}
