/*
 * Registers the API layer's services with the built-in container, every one with scoped lifetime.
 * Many interfaces map straight to an implementation, but the rest use factory lambdas that build a
 * Domain.Services.TaskService by hand. Each of those gets a fresh Domain.Services.TaskFileService,
 * plus the settings service, auto-assign service and IMapper resolved from the container. A
 * factory runs once per scope for its own service type. So when one request resolves, say,
 * ITaskCreatorService and ITaskExecutorService, each holds a separate Domain TaskService rather
 * than sharing one. Registration order does not affect the factories, since their GetService calls
 * run only when the service is first requested.
 */
using AutoMapper;
using AlraNix.API.Domain.Services;
using AlraNix.Mvc.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Configuration
{
    public class WebApiAutofacConfig
    {
        public static void Configure(IServiceCollection services)
        {
            // Combines the container's domain-level IAssetService with a hand-built Domain
            // TaskService. GetService yields null instead of throwing when a dependency has no
            // registration, and these factories pass such a null straight into the constructor.
            services.AddScoped<IAssetService>(c =>
            {
                return new API.Domain.Services.AssetService(c.GetService<Domain.Services.IAssetService>(),
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<ICategoryService>(c => {
                return new API.Domain.Services.CategoryService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<IFilterService, FilterService>();
            // This domain settings interface is the one that the hand-built TaskService graphs and
            // the file, document and lifetime factories resolve. It is a separate registration
            // from API.Domain.Services.ISettingsService below, so each interface gets its own
            // scoped instance.
            services.AddScoped<Domain.Services.ISettingsService, Domain.Services.SettingsService>();
            // NewTaskService gets a hand-built Domain TaskService plus the container's
            // ITaskTypeService, which is the scoped TaskTypeService registered further down.
            services.AddScoped<INewTaskService>(c => {
                return new NewTaskService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()),c.GetService<ITaskTypeService>());
            });
            services.AddScoped<ITaskExpensesService, TaskExpensesService>();
            services.AddScoped<ICompanyService, CompanyService>();
            services.AddScoped<IAssetTypeService, AssetTypeService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IServiceService, ServiceService>();
            services.AddScoped<API.Domain.Services.ISettingsService, SettingsService>();
            services.AddScoped<ITaskCreatorService>(c => {
                return new TaskCreatorService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<ITaskExecutorService>(c => {
                return new TaskExecutorService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<ITaskCoordinatorService, TaskCoordinatorService>();
            services.AddScoped<ITaskExecutorGroupService>(c => {
                return new TaskExecutorGroupService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<ITaskObserverService>(c => {
                return new TaskObserverService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<ITokenService, TokenService>();
            services.AddScoped<IPushService, PushService>();
            services.AddScoped<IServiceUserService, ServiceUserService>();
            services.AddScoped<IServiceCompanyService, ServiceCompanyService>();
            // The API-level TaskFileService wraps a Domain TaskService that carries its own new
            // Domain.Services.TaskFileService. One resolution therefore creates two file-service
            // objects from different layers.
            services.AddScoped<ITaskFileService>(c => {
                return new TaskFileService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()), c.GetService<Domain.Services.ISettingsService>());
            });
            // Both this factory and the TaskLifetimeService one below need only the domain
            // settings service taken from the container.
            services.AddScoped<ICompanyDocumentFileService>(c => {
                return new CompanyDocumentFileService(c.GetService<Domain.Services.ISettingsService>());
            });
            services.AddScoped<ITaskLifetimeService>(c => {
                return new TaskLifetimeService(c.GetService<Domain.Services.ISettingsService>());
            });
            services.AddScoped<ITaskPriorityService, TaskPriorityService>();
            // TaskRightsService receives the auto-assign service twice: once inside its Domain
            // TaskService and once as a direct argument.
            services.AddScoped<ITaskRightsService>(c => {
                return new TaskRightsService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()), c.GetService<Domain.Services.ITaskAutoAssignService>());
            });
            // Builds the API TaskService from a Domain TaskService, the container's IUserService
            // and ITaskTypeService, the auto-assign service, and a MeetingTaskService. The
            // MeetingTaskService is built with the same four arguments as the Domain TaskService.
            services.AddScoped<ITaskService>(c => {
                return new TaskService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()), c.GetService<IUserService>(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<ITaskTypeService>(), new MeetingTaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<ITaskStatusService, TaskStatusService>();
            services.AddScoped<ITaskTypeService, TaskTypeService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<ICompanyDocumentService, CompanyDocumentService>();
            services.AddScoped<IArchiveService, ArchiveService>();
            // SearchHintService does not receive the container's scoped ITaskService. It gets a
            // second graph built exactly as in the ITaskService factory, so any change there must
            // be mirrored here. A request resolving both services holds two API TaskService
            // objects and three Domain TaskService objects.
            services.AddScoped<ISearchHintService>(c =>
            {
                return new SearchHintService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()),
                    new TaskService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()), c.GetService<IUserService>(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<ITaskTypeService>(), new MeetingTaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()))
                );
            });
            services.AddScoped<IExpensesExecutorsService>(c => {
                return new ExpensesExecutorsService(
                        new Domain.Services.TaskService(c.GetService<Domain.Services.ISettingsService>(), new Domain.Services.TaskFileService(), c.GetService<Domain.Services.ITaskAutoAssignService>(), c.GetService<IMapper>()));
            });
            services.AddScoped<IAsteriskService, AsteriskService>();
            services.AddScoped<IUserFieldsService, UserFieldsService>();
            services.AddScoped<ICompanyFieldsService, CompanyFieldsService>();
            services.AddScoped<IRolesService, RolesService>();
            // Qualifies the namespace to pick the API.Domain.Services implementation explicitly.
            services.AddScoped<IAssetLinkTypeService, API.Domain.Services.AssetLinkTypeService>();
            services.AddScoped<ITwoFactorAuthService, TwoFactorAuthService>();
        }
    }
}
