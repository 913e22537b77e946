/*
 * Builds the task table pages and their Excel export. Each entry point reads the "tb_serviceid"
 * state value and turns it into a service id. It then picks the service, the user's role and that
 * role's lower-cased permission aliases. With these it loads table data, filters, columns or saved
 * states. Excel export runs in the background through GetExcelTokenModel, which caches an
 * ExcelTokenViewModel under the caller's token for 30 minutes and pushes failures to the SignalR
 * group of the same name. The client then calls GetExcelStreamByToken once to collect the stream,
 * or calls BreakByToken to drop the entry early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AlraNix.Common.Filter;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using AlraNix.Security;
using System.Linq.Expressions;
using AlraNix.Domain.Hubs;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Not injected by the constructor; it is filled on first use by the Cache property.
        /// </summary>
        private IMemoryCache _cache;
        private readonly ISettingsService _settingsService;
        private readonly ITableStateService _tableStateService;
        private readonly IExcelService _excelService;
        private readonly ITaskListService _taskListService;
        private readonly ITableDataService _tableDataService;
        private IHubContext<PushNotifyHub> _pushhub;
        private const int TAKE_CHOSEN_SERVICE = 100;

        /// <summary>
        /// Resolves IMemoryCache from the application-wide provider on first access and keeps it.
        /// If the provider returns null, the field stays null and the lookup is repeated on the
        /// next access.
        /// </summary>
        protected IMemoryCache Cache
        {
            get
            {
                if (_cache is null)
                {
                    _cache = AppServicesHelper.Services.GetService<IMemoryCache>();
                }
                return _cache;
            }
        }

        /// <summary>
        /// Returns null when the token has no entry, for example after the 30-minute expiration set
        /// in GetExcelTokenModel or after the entry was cleared.
        /// </summary>
        protected virtual ExcelTokenViewModel GetViewModelCache(string token)
        {
            return Cache.Get<ExcelTokenViewModel>(token);
        }

        /// <summary>
        /// Removing a key that is not present does nothing, so this can be called for unknown or
        /// already collected tokens.
        /// </summary>
        public virtual void ClearViewModelCache(string token)
        {
            Cache.Remove(token);
        }


        /// <summary>
        /// Sends an "excelprogress" message to the SignalR group named after the token. Nothing is
        /// sent when the model is null or its Token was set to null by BreakByToken.
        /// </summary>
        private async Task OnExcelProgress(ExcelTokenViewModel tokenModel, int? Cnt = null, int? Npp = null, object Data = null)
        {
            var token = tokenModel?.Token;
            if (token != null)
            {
                // A model that has not finished, has no exception and comes with no counters or
                // data has nothing to report, so no message is sent for it.
                if (tokenModel.IsSuccess || tokenModel.Exception != null || Cnt != null || Npp != null || Data != null)
                {
                    await _pushhub.Clients.Group(token).SendAsync(
                            "excelprogress",
                            new
                            {
                                isSuccess = tokenModel.IsSuccess,
                                hasException = tokenModel.Exception != null,
                                cnt = Cnt,
                                npp = Npp,
                                exceptionMessage = tokenModel.Exception?.Message,
                                exceptionStackTrace = tokenModel.Exception?.StackTrace,
                                data = Data,
                            });

                }
            }
        }

        /// <summary>
        /// The entry is read and removed at once, so the stream can be fetched only once: a second
        /// call with the same token returns null. Any exception during the read is swallowed and
        /// the caller also gets null.
        /// </summary>
        public Stream GetExcelStreamByToken(string token)
        {
            Stream excel = null;
            try
            {
                var tm = this.GetViewModelCache(token);
                this.ClearViewModelCache(token);
                excel = tm?.Stream;
            }
            catch { } 
            return excel;
        }


        /// <summary>
        /// Returns true only when an entry existed. The model's Token is cleared so OnExcelProgress
        /// sends nothing more for it, and the cache entry is removed so GetExcelStreamByToken
        /// returns null. An export already started keeps its own reference to the model.
        /// </summary>
        public bool BreakByToken(string token)
        {
            var tm = this.GetViewModelCache(token);
            if (tm != null)
            {
                tm.Token = null;
                this.ClearViewModelCache(token);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns at once with IsSuccess false. The export runs on a separate task and writes its
        /// Stream and IsSuccess onto this same cached instance, so a later GetExcelStreamByToken
        /// sees the result.
        /// </summary>
        public ExcelTokenViewModel GetExcelTokenModel(TableState tableState, IAlraNixPrincipal principal, string token)
        {
            var res = new ExcelTokenViewModel { Token = token, IsSuccess = false, Exception = null };
            // The cached object and the one handed to ExcelAsync are the same instance; that
            // shared reference is how the background result reaches the cache.
            Cache.Set(token, res, TimeSpan.FromMinutes(30));

            // The connection string is taken before the task starts, so the background export
            // opens its own context on the same database instead of using a caller's context.
            var cs = AlraNixDataContext.ConnectionString;
            // The returned task is not awaited. An exception thrown by the export is stored on the
            // model and reported through OnExcelProgress instead.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    await ExcelAsync(tableState, principal, res, cs);
                }
                catch (Exception ex)
                {
                    res.Exception = ex;
                    await OnExcelProgress(res);
                }
            });
            return res;
        }

        /// <summary>
        /// Opens its own data context and resolves the service and role the same way the list page
        /// does. It loads the table data and writes it with only the visible columns into a
        /// MemoryStream. When tokenModel is given, the stream and success flag are also stored on
        /// it for token-based download.
        /// </summary>
        public async Task<MemoryStream> ExcelAsync(TableState tableState, IAlraNixPrincipal principal, ExcelTokenViewModel tokenModel = null, string connString = null, bool isNeedDefaultService = true)
        {
            using (AlraNixDataContext dc = connString is null ? new AlraNixDataContext() : new AlraNixDataContext(connString))
            {
                // A command timeout of 0 means database commands are never cut off by time, so
                // long exports run to the end.
                dc.Database.SetCommandTimeout(0);
                IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
                // GetServiceId resolves the "tb_serviceid" state value; 0 or less means no
                // concrete service and a stub Service with Id 0 is used. Without the default-service
                // lookup the value is read as GetTaskIndexViewModelAsync reads it for its page.
                int serviceId = isNeedDefaultService ? GetServiceId(dc, tableState.State["tb_serviceid"], false, identity)
                    : (String.IsNullOrEmpty(tableState.State["tb_serviceid"]) ? 0 : Convert.ToInt32(tableState.State["tb_serviceid"].Replace(")", "")));
                Service service = null;
                if (serviceId > 0)
                {
                    // First throws when no service with this id exists; unlike the page methods,
                    // there is no fallback to a stub here.
                    service = dc.Services.First(s => s.Id == serviceId);
                }
                else
                {
                    service = new Service { Id = 0 };
                }

                // The role is the user's role on the concrete service when there is one, otherwise
                // the role on the identity. When both are missing, a stub with Id 0 is used.
                Role role = null;
                if (serviceId > 0)
                {
                    role = await dc.ServiceUserSimplyViews
                      .Where(su => su.ServiceId == serviceId && su.UserId == identity.Id)
                      .Select(x => x.Role).FirstOrDefaultAsync();
                    if (role is null)
                    {
                        role = await dc.Roles.FirstOrDefaultAsync(r => r.Id == identity.RoleId);
                    }
                }
                else
                {
                    role = await dc.Roles.FirstOrDefaultAsync(r => r.Id == identity.RoleId);
                }

                if (role is null)
                {
                    role = new Role { Id = 0 };
                }

                // Aliases are lower-cased so later checks can compare them with lower-case
                // literals such as "editnotifications".
                string[] permissions = await dc.RolePermissions.Where(x => x.RoleId == role.Id).Select(x => x.Permission.Alias.ToLower()).ToArrayAsync();
                var data = await GetTaskTableDataAsync(dc, tableState, identity.TimeZoneId, service, role, permissions, principal, true);

                MemoryStream res = _excelService.ExportTable(data.Data, tableState.VisibleColumns, data.Total);
                if (tokenModel != null)
                {
                    tokenModel.Stream = res;
                    tokenModel.IsSuccess = true;
                }
                return res;
            }
        }

        public TaskTableService(ITaskListService taskListService, ITableDataService tableDataService, ISettingsService settingsService,
            ITableStateService tableStateService, IExcelService excelService, IHubContext<PushNotifyHub> pushhub)
        {
            _taskListService = taskListService;
            _tableDataService = tableDataService;
            _settingsService = settingsService;
            _tableStateService = tableStateService;
            _excelService = excelService;
            _pushhub = pushhub;
        }

        /// <summary>
        /// The role is looked up differently from the other methods. For serviceId 0 or less it is
        /// the identity's role. For a concrete service it is only the user's role on that service,
        /// without falling back to the identity's role. If nothing is found, the Id 0 stub is used.
        /// </summary>
        public SavedStateViewModel GetSavedStates(
            AlraNixDataContext dc,
            TableState tableState,
            IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var serviceId = GetServiceId(dc, tableState.State["tb_serviceid"], false, identity);
            var role = serviceId <= 0 ? dc.Roles.FirstOrDefault(r => r.Id == identity.RoleId) : dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == identity.Id).Select(x => x.Role).FirstOrDefault();
            if (role is null)
            {
                role = new Role { Id = 0 };
            }

            var savedStates = _tableStateService.GetSavedStates(dc, tableState.ControllerName, identity.Id, role.Id);
            return new SavedStateViewModel { SavedStates = savedStates, TableState = tableState };
        }

        /// <summary>
        /// Builds the filter panel for the table. A serviceId of 0 or less becomes a stub Service
        /// with that same id. Otherwise the service must exist, because First throws.
        /// </summary>
        public IFilter GetTaskInitFilter(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal, bool isEmpty = false)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var serviceId = GetServiceId(dc, tableState.State["tb_serviceid"], false, identity);
            Service service;
            if (serviceId <= 0)
            {
                service = new Service { Id = serviceId };
            }
            else
            {
                service = dc.Services.First(s => s.Id == serviceId);
            }

            var taskTypes = GetTaskTypes(dc, serviceId);

            // Example: tb_columns "Name, Foo_Merged_Column" is lower-cased and split into "name"
            // and " foo_merged_column". Only the second contains "_merged_column", and trimming
            // leaves ["foo_merged_column"]. A null state value gives an empty list.
            var customColumns =
                (tableState.State["tb_columns"] ?? "")
                .ToLower()
                .Split(',')
                .Where(s => s.Contains("_merged_column"))
                .Select(x => x.Trim())
                .ToList();
            // Custom columns must be added before InitColumns so the state can set their
            // visibility and order along with the others.
            AddCustomColumns(tableState.Columns, customColumns, taskTypes);
            _tableStateService.InitColumns(tableState.Columns, tableState.State);

            var filter = _taskListService.GetTaskFilter(dc, service, taskTypes, principal, true);
            // The filter is built with its default conditions first, then the saved table state is
            // applied over it.
            filter.Init(tableState.State);

            // A null StateId is looked up as 0. When no stored filter is found, the name is empty
            // and the filter is not common.
            var dbFilter = _tableStateService.GetDbFilter(dc, tableState.StateId ?? 0);
            filter.Name = dbFilter?.Name ?? String.Empty;
            filter.IsCommon = dbFilter?.IsPublic ?? false;
            return filter;
        }
        /// <summary>
        /// Builds the filter for service 0 with a blank Service. It returns the conditions from
        /// both the AND and OR lists whose GroupName equals additionalkey. Union drops conditions
        /// that appear in both lists.
        /// </summary>
        public List<IFilterCondition> GetAditionalFilterByName(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal, string additionalkey)
        {
            var taskTypes = GetTaskTypes(dc, 0);
            var filter = _taskListService.GetTaskFilter(dc, new Service(), taskTypes, principal, true);
            return filter.Conditions.Union(filter.OrConditions).Where(x => x.GroupName == additionalkey).ToList();
        }
        /// <summary>
        /// Performs the same column setup as GetTaskInitFilter without building a filter. The
        /// withoutData branch of GetTaskTableViewModelAsync uses it.
        /// </summary>
        public void InitTaskTableColumns(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var serviceId = GetServiceId(dc, tableState.State["tb_serviceid"], false, identity);
            var taskTypes = GetTaskTypes(dc, serviceId);

            var customColumns =
                (tableState.State["tb_columns"] ?? "")
                .ToLower()
                .Split(',')
                .Where(s => s.Contains("_merged_column"))
                .Select(x => x.Trim())
                .ToList();
            AddCustomColumns(tableState.Columns, customColumns, taskTypes);
            _tableStateService.InitColumns(tableState.Columns, tableState.State);
        }

        /// <summary>
        /// Assembles the whole task index page: the table model, the right-hand filter panel with
        /// saved states, mass incidents and the service selector. The last two are loaded on
        /// parallel tasks while the table model is built.
        /// </summary>
        public async Task<TaskIndexViewModel> GetTaskIndexViewModelAsync(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal, bool isNeedDefaultService)
        {
            var model = new TaskIndexViewModel();
            var identity = (IAlraNixIdentity)principal.Identity;
            // Without the default-service lookup an empty value becomes "0", and ")" characters are
            // stripped before the value is parsed as a number.
            var serviceStateValues = String.IsNullOrEmpty(tableState.State["tb_serviceid"]) ? "0" : tableState.State["tb_serviceid"].Replace(")", "");
            // With it, the value is read as the list (GetTaskTableViewModelAsync) and its Excel read it:
            // no value gives the user's default service, so the select shows the service the list lists.
            // Without it the value is parsed directly, so a non-numeric value throws here.
            var serviceId = isNeedDefaultService ? GetServiceId(dc, tableState.State["tb_serviceid"], false, identity) : (serviceStateValues != null ? Convert.ToInt32(serviceStateValues) : 0);
            Service service;
            if (serviceId <= 0)
            {
                service = new Service { Id = serviceId };
            }
            else if (dc.Services.FirstOrDefault(s => s.Id == serviceId) == null) //в случае, если по state перед этим была открыта index сервисного дня
            {
                service = new Service { Id = 0 };
            }
            else
            {
                service = dc.Services.First(s => s.Id == serviceId);
            }

            // If the user has no role on the chosen service, the identity's role is used. If that
            // is also missing, the Id 0 stub keeps the permission query and role.Id below working.
            Role role = null;
            if (serviceId > 0)
            {
                role = await dc.ServiceUserSimplyViews
                  .Where(su => su.ServiceId == serviceId && su.UserId == identity.Id)
                  .Select(x => x.Role).FirstOrDefaultAsync();
                if (role is null)
                {
                    role = await dc.Roles.FirstOrDefaultAsync(r => r.Id == identity.RoleId);
                }
            }
            else { role = await dc.Roles.FirstOrDefaultAsync(r => r.Id == identity.RoleId); }
            if (role is null)
            {
                role = new Role { Id = 0 };
            }

            string[] permissions = await dc.RolePermissions.Where(x => x.RoleId == role.Id).Select(x => x.Permission.Alias.ToLower()).ToArrayAsync();
            // Only the Basic_911, FreeLance and SuperLite plans set tariffHasTypes. GetServices,
            // GetServicesTake and GetListSearchService receive that flag.
            TariffPlan TariffPlan = TariffPlan.Default;
            Enum.TryParse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true, out TariffPlan);
            var tariffHasTypes = TariffPlan switch
            {
                Domain.TariffPlan.Basic_911 or Domain.TariffPlan.FreeLance or Domain.TariffPlan.SuperLite => true,
                _ => false,
            };
            // Both tasks start before the table model is awaited, so they run alongside it. Their
            // Result properties below block until each one finishes.
            var massIncidentsTask = Task.Factory.StartNewImpersonated(() => GetMassIncidents(identity.TimeZoneId, identity.Id));
            var servisesTask = Task.Factory.StartNewImpersonated(() => GetServices(service, identity.Id, tariffHasTypes));

            // For the "list" action the table model carries only paging and column setup and no
            // rows.
            var taskTableViewModel = await GetTaskTableViewModelAsync(dc, tableState, service, role, permissions, principal, tableState.ActionName == "list");
            var savedStates = _tableStateService.GetSavedStates(dc, tableState.ControllerName, identity.Id, role.Id);

            model.RightFilterModel = new RightFilterViewModel
            {
                TableState = tableState,
                Filter = taskTableViewModel.TableData.Filter,
                AdditionalFilterTemplate = "ActionOnTasks",
                SavedStateModel = new SavedStateViewModel { SavedStates = savedStates, TableState = tableState },
                CanEditNotifications = permissions.Contains("editnotifications")
            };

            if (massIncidentsTask != null)
            {
                // The first pair of the result carries the mass-incident flag as its Key and the
                // incident list as its Value. A null list becomes an empty one.
                model.MassIncidents = massIncidentsTask.Result.First().Value ?? new List<MassIncidentDetails>();
            }

            model.IsMassIncedent = massIncidentsTask.Result.First().Key;

            model.TaskTableViewModel = taskTableViewModel;
            model.ServiceData = servisesTask.Result;

            // The tasks are disposed only after their results have been read.
            massIncidentsTask?.Dispose();
            servisesTask.Dispose();

            return model;
        }

        /// <summary>
        /// Reads the tariff flag and passes it to GetServicesTake with the user's id. skipCount
        /// sets how many services are skipped for this page of the list.
        /// </summary>
        public TaskServiceListTakeViewModel GetTakeService(
            AlraNixDataContext dc,
            IAlraNixPrincipal principal,
            int serviceId,
            bool isElect,
            int skipCount = 0
            )
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            TariffPlan TariffPlan = TariffPlan.Default;
            Enum.TryParse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true, out TariffPlan);
            var tariffHasTypes = TariffPlan switch
            {
                Domain.TariffPlan.Basic_911 or Domain.TariffPlan.FreeLance or Domain.TariffPlan.SuperLite => true,
                _ => false,
            };


            return GetServicesTake(serviceId, identity.Id, isElect, tariffHasTypes, skipCount);

        }

        /// <summary>
        /// Uses the same tariff flag as GetTakeService and passes the search text to
        /// GetListSearchService.
        /// </summary>
        public TaskServiceListTakeViewModel SearchService(IAlraNixPrincipal principal, int serviceId, string searchText)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            TariffPlan TariffPlan = TariffPlan.Default;
            Enum.TryParse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true, out TariffPlan);
            var tariffHasTypes = TariffPlan switch
            {
                Domain.TariffPlan.Basic_911 or Domain.TariffPlan.FreeLance or Domain.TariffPlan.SuperLite => true,
                _ => false,
            };
            return GetListSearchService(serviceId, identity.Id, searchText, tariffHasTypes);
        }

        /// <summary>
        /// When isNeedCheckServiceId is false, the raw state value is converted directly, without
        /// the ")" stripping done elsewhere. Here FirstAsync throws when the identity's role is
        /// missing, because there is no Id 0 stub. Rows are always loaded, since withoutData keeps
        /// its default of false.
        /// </summary>
        public async Task<TaskTableViewModel> GetTaskTableViewModelAsync(
            AlraNixDataContext dc,
            TableState tableState,
            bool isNeedCheckServiceId,
            IAlraNixPrincipal principal
           )
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var serviceId = isNeedCheckServiceId ? GetServiceId(dc, tableState.State["tb_serviceid"], false, identity) : (tableState.State["tb_serviceid"] != null ? Convert.ToInt32(tableState.State["tb_serviceid"]) : 0);
            Service service;
            if (serviceId <= 0)
            {
                service = new Service { Id = serviceId };
            }
            else if (dc.Services.FirstOrDefault(s => s.Id == serviceId) == null)//в случае, если по state перед этим была открыта index сервисного дня
            {
                service = new Service { Id = 0 };
            }
            else
            {
                service = dc.Services.First(s => s.Id == serviceId);
            }

            Role role = null;
            if (serviceId > 0)
            {
                role = await dc.ServiceUserSimplyViews
                  .Where(su => su.ServiceId == serviceId && su.UserId == identity.Id)
                  .Select(x => x.Role).FirstOrDefaultAsync();
                if (role is null)
                {
                    role = await dc.Roles.FirstAsync(r => r.Id == identity.RoleId);
                }
            }
            else { role = await dc.Roles.FirstAsync(r => r.Id == identity.RoleId); }

            string[] permissions = dc.GetPermissionsByRole(role.Id);
            return await GetTaskTableViewModelAsync(dc, tableState, service, role, permissions, principal);
        }

        /// <summary>
        /// Shared builder for the table model. It either loads the rows or, when withoutData is
        /// true, fills only the paging fields taken from the table state. It then adds the flags
        /// that depend on service, role and permissions.
        /// </summary>
        private async Task<TaskTableViewModel> GetTaskTableViewModelAsync(
            AlraNixDataContext dc, TableState tableState, Service service, Role role, string[] permissions, IAlraNixPrincipal principal,
            bool withoutData = false)
        {
            var model = new TaskTableViewModel();
            var identity = (IAlraNixIdentity)principal.Identity;
            var timezone = identity.TimeZoneId;
            bool autoUpdate = false;
            // A missing or unparsable setting leaves autoUpdate false, which turns off
            // UpdateTimeout below.
            bool.TryParse(ConfigurationHelper.AppSettings["TaskListAutoUpdate"], out autoUpdate);
            var serviceId = service.Id;

            if (withoutData)
            {
                model.TableData = new TaskTableData
                {
                    PageSize = tableState.PageSize > 200 ? 200 : tableState.PageSize,
                    Page = tableState.Page,
                    SearchString = tableState.SearchString,
                    TableState = tableState,
                    TotalCount = tableState.TotalCount,
                    Count = tableState.Count
                };
                // The page's Columns form offers the task type field columns too, as LoadColumns gives them.
                InitTaskTableColumns(dc, tableState, principal);
            }
            else
            {
                model.TableData = await GetTaskTableDataAsync(dc, tableState, timezone, service, role, permissions, principal);
            }

            // The create-access check and the child-service lookup apply only to a concrete
            // service. For serviceId 0 or less, BlockCreateMessage and HasChildServices keep their
            // defaults.
            if (serviceId > 0)
            {
                // First throws if the identity's user row does not exist.
                var user = dc.Users.First(x => x.Id == identity.Id);
                var message = string.Empty;
                if (!user.IsCreateTaskAccess(dc, identity.CompanyId, serviceId, 0, ref message))
                {
                    model.BlockCreateMessage = ResourceHelper.GeneralResource("Task.BlockCreateTreatyInForce");
                }
                model.HasChildServices = dc.Services.Any(s => s.ParentId == serviceId);
            }

            // The two assignment flags never both hold true: self-assignment is offered only when
            // assigning others is not. Both are false without a concrete service.
            model.AssignOtherExecutors = serviceId > 0 && permissions.Contains("assignotherexecutors");
            model.AssignSelfExecutor = serviceId > 0 && !model.AssignOtherExecutors && permissions.Contains("assignselfexecutor");
            model.Permissions = permissions;
            model.Role = role;
            model.Service = service;
            // The role's timeout is multiplied by 1000, so 30 becomes 30000. The value is 0 unless
            // auto update is on, the role is an executor and its timeout is set.
            model.UpdateTimeout = autoUpdate && role.IsExecutor && role.AutoUpdateTimeout != null ? role.AutoUpdateTimeout.Value * 1000 : 0;
            return model;
        }
    }
}
