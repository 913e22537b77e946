/*
 * Registers the application's services into the Microsoft dependency injection container, choosing
 * a lifetime for each: singleton for shared objects such as the captcha module, scoped for most
 * domain services, and transient for the data context and the request-user lookups. The static
 * Configure method must run on the service collection at startup, before the provider is built.
 * Report handling is registered as matched pairs of table and report services keyed by entity and
 * parameter type.
 */
using AutoMapper;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SixLaborsCaptcha.Core;

namespace AlraNix.Configuration
{
    public class AutofacConfig
    {
        public static void Configure(IServiceCollection services)
        {
            // Scoped, so each request scope gets its own ticket store, while the wrapper below is
            // one instance for the whole application.
            services.AddScoped<ITicketStore, MemoryCacheTicketStore>();
            services.AddSingleton<TicketStoreWrapper>();

            // The module is built once here with three drawn lines and the arial font, and that
            // one instance serves every captcha request.
            services.AddSingleton<ISixLaborsCaptchaModule>(new SixLaborsCaptchaModule(new SixLaborsCaptchaOptions()
            {
                DrawLines = 3,
                FontFamilies = new[] { "arial" }
            }));

            // ASP.NET Core authentication runs registered claims transformations after a
            // successful authentication, and being transient a fresh transformer is made for each
            // resolution.
            services.AddTransient<IClaimsTransformation, ClaimsTransformer>();
            services.AddTransient<IUserPersister, FormsAuthenticationUserPersister<AlraNixIdentity>>();
            // Added alongside any other logger providers; the logging factory uses every
            // registered ILoggerProvider.
            services.AddSingleton<ILoggerProvider, CustomLoggingProvider>();

            // Resolves to null outside an HTTP request or when the current user is not an
            // IAlraNixPrincipal, so consumers must handle null. Being transient, each resolution
            // reads the user of the current request.
            services.AddTransient<IAlraNixIdentity>((c) => (c.GetService<IHttpContextAccessor>().HttpContext?.User as IAlraNixPrincipal)?.Identity as IAlraNixIdentity);
            // Requires IHttpContextAccessor to be registered, since the lambda reads HttpContext
            // from whatever GetService returns.
            services.AddTransient<IAlraNixPrincipal>((c) => c.GetService<IHttpContextAccessor>().HttpContext?.User as IAlraNixPrincipal);

            // Transient, so each service that takes a data context gets its own instance, even
            // within one request.
            services.AddTransient<AlraNixDataContext, AlraNixDataContext>();
            services.AddTransient<ILoginService, LoginService>();
            services.AddTransient<ISettingsService, SettingsService>();

            services.AddScoped<ITableDataService, TableDataService>();
            services.AddTransient<ITableStateService, TableStateService>();

            services.AddScoped<ITaskAutoAssignService, TaskAutoAssignService>(); //преложил его до Task, т.к. Task его инстанцирует в конструкторе

            services.AddScoped<IAssetService, AssetService>();

            // Two independent registrations: within one scope, ICategoryService and
            // CategoryService resolve to separate instances.
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<CategoryService>();
            services.AddScoped<ServiceCategoryService>();

            // Built by hand, so TaskFileService is created with new for each scope instead of
            // coming from the container, and the other arguments use GetService, which yields null
            // for anything unregistered.
            services.AddScoped<ITaskService, TaskService>(c => new TaskService(c.GetService<ISettingsService>(),
                new TaskFileService(), c.GetService<ITaskAutoAssignService>(), c.GetService<IMapper>()));

            services.AddScoped<ITaskTypeListService, TaskTypeListService>();
            services.AddScoped<ITaskTypeMainFieldService, TaskTypeMainFieldService>();

            services.AddScoped<ExecutorGroupService, ExecutorGroupService>();

            // Same implementation as INewExcelService below, but each interface gets its own
            // instance per scope.
            services.AddScoped<IExcelService, NewExcelService>();

            services.AddScoped<ICoordinationListService, CoordinationListService>();


            services.AddSingleton<IDetectDeviceOSService, DetectDeviceOSService>();

            services.AddScoped<ITaskFilterService, TaskFilterService>();

            services.AddScoped<TelegramAccountTableService, TelegramAccountTableService>();
            services.AddScoped<WhatsappAccountTableService, WhatsappAccountTableService>();
            services.AddScoped<BotRuleTableService, BotRuleTableService>();
            services.AddScoped<ITelegramService, TelegramService>();

            services.AddScoped<SmtpTableService, SmtpTableService>();
            services.AddScoped<OAuthAuthorizationService, OAuthAuthorizationService>();

            services.AddScoped<IWhatsappService, WhatsappService>();

            services.AddScoped<AssetImportService, AssetImportService>();

            services.AddScoped<INewExcelService, NewExcelService>();

            // Each closed pair of entity and report parameter type is registered explicitly;
            // adding a report needs both its table service here and its report service below.
            services.AddScoped<IReportTableService<Domain.Models.Task, TaskReportParam>, BaseReportTableService<Domain.Models.Task, TaskReportParam>>();
            services.AddScoped<IReportTableService<Domain.Models.Task, AnalyticalReportParam>, BaseReportTableService<Domain.Models.Task, AnalyticalReportParam>>();
            services.AddScoped<IReportTableService<User, ExecutorReportParam>, BaseReportTableService<User, ExecutorReportParam>>();
            services.AddScoped<IReportTableService<User, StatusTimeSpentReportParam>, BaseReportTableService<User, StatusTimeSpentReportParam>>();
            services.AddScoped<IReportTableService<Service, ServiceReportParam>, BaseReportTableService<Service, ServiceReportParam>>();

            // These report services pair with the table services above through the same entity and
            // parameter types.
            services.AddScoped<IReportService<Domain.Models.Task, TaskReportParam>, TaskReportService>();
            services.AddScoped<IReportService<Domain.Models.Task, AnalyticalReportParam>, AnalyticalReportService>();
            services.AddScoped<IReportService<User, ExecutorReportParam>, ExecutorReportService>();
            services.AddScoped<IReportService<User, StatusTimeSpentReportParam>, StatusTimeSpentReportService>();
            services.AddScoped<IReportService<Service, ServiceReportParam>, ServiceReportService>();
        }
    }
}
