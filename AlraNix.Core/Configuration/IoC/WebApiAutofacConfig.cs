/*
 * Builds an Autofac module that maps the Web API's service interfaces to concrete implementations,
 * each created by a lambda that Autofac runs only when that interface is resolved. Nearly every
 * registration is scoped to the Web API request, so one instance is shared by everything resolved
 * within a request and released when the request ends; the device OS detector alone lives for the
 * container's lifetime. Many services wrap a domain TaskService that is not registered but built
 * inline in each lambda, each with its own new TaskUploadFileService, while its settings and
 * auto-assign dependencies come from the container.
 */
using Autofac;
using Autofac.Integration.WebApi;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Services;
using DomainServices = AlraNix.Domain.Services;
using ApiServices = AlraNix.API.Domain.Services;

namespace AlraNix.Configuration.IoC
{
    public class WebApiAutofacConfig : Module
    {
        /// <summary>
        /// Load runs once when the module is added to the container builder; because the lambdas
        /// are deferred, registration order does not matter, so the asset lambda can resolve the
        /// domain settings service that is registered further down.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            // The asset service combines a domain asset service resolved from the container with a
            // fresh domain task service and is exposed under the API-layer interface; the
            // namespace aliases keep the two same-named IAssetService interfaces apart.
            builder.Register(c => new AssetService(c.Resolve<DomainServices.IAssetService>(), new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<ApiServices.IAssetService>()
                .InstancePerApiRequest();


            // Because the domain task service is built inline, the category service and every
            // other consumer below each receive a separate task service instance, even within one
            // request; only the settings and auto-assign services inside it are shared per
            // request.
            builder.Register(c => new CategoryService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<ICategoryService>()
                .InstancePerApiRequest();

            builder.Register(c => new FilterService()).As<IFilterService>()
                .InstancePerApiRequest();

            // This domain settings registration is the one resolved by the inline task services
            // and by the file, document and lifetime services, so within a request they all get
            // the same settings instance.
            builder.Register(c => new DomainServices.SettingsService()).As<DomainServices.ISettingsService>()
                .InstancePerApiRequest();

            builder.Register(c => new NewTaskService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()), c.Resolve<ITaskTypeService>())).As<INewTaskService>()
                .InstancePerApiRequest();

           
            builder.Register(c => new TaskExpensesService()).As<ITaskExpensesService>()
                .InstancePerApiRequest();

            builder.Register(c => new CompanyService()).As<ICompanyService>()
                .InstancePerApiRequest();

            builder.Register(c => new AssetTypeService()).As<IAssetTypeService>()
                .InstancePerApiRequest();

            builder.Register(c => new NotificationService()).As<INotificationService>()
                .InstancePerApiRequest();

            builder.Register(c => new ServiceService()).As<IServiceService>()
                .InstancePerApiRequest();

            // The API-layer settings service is a distinct type under its own interface, so it
            // never satisfies a request for the domain settings interface, nor the other way
            // round.
            builder.Register(c => new ApiServices.SettingsService()).As<ApiServices.ISettingsService>()
                .InstancePerApiRequest();

            builder.Register(c => new TaskCreatorService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<ITaskCreatorService>()
                .InstancePerApiRequest();

            builder.Register(c => new TaskExecutorService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<ITaskExecutorService>()
                .InstancePerApiRequest();


            builder.Register(c => new TaskCoordinatorService()).As<ITaskCoordinatorService>().InstancePerApiRequest();

            builder.Register(c => new TaskExecutorGroupService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<ITaskExecutorGroupService>()
                .InstancePerApiRequest();

            builder.Register(c => new TaskObserverService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<ITaskObserverService>()
                .InstancePerApiRequest();
            builder.Register(c => new TokenService()).As<ITokenService>().InstancePerApiRequest();

            builder.Register(c => new PushService()).As<IPushService>().InstancePerApiRequest();

            builder.Register(c => new ServiceUserService()).As<IServiceUserService>().InstancePerApiRequest();
            builder.Register(c => new ServiceCompanyService()).As<IServiceCompanyService>().InstancePerApiRequest();
            // Both settings arguments, the one inside the task service and the one passed
            // directly, resolve to the same per-request instance.
            builder.Register(
                    c => new TaskFileService(new DomainServices.TaskService(
                        c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                        c.Resolve<ITaskAutoAssignService>()), c.Resolve<DomainServices.ISettingsService>()))
                .As<ApiServices.ITaskFileService>().InstancePerApiRequest();
            builder.Register(c => new CompanyDocumentFileService(c.Resolve<DomainServices.ISettingsService>()))
                    .As<ICompanyDocumentFileService>()
                    .InstancePerApiRequest();
            builder.Register(
                    c => new TaskLifetimeService(c.Resolve<DomainServices.ISettingsService>()))
                .As<ITaskLifetimeService>().InstancePerApiRequest();
            builder.Register(c => new TaskPriorityService()).As<ITaskPriorityService>().InstancePerApiRequest();
            builder.Register(c => new TaskRightsService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()), c.Resolve<ITaskAutoAssignService>())).As<ITaskRightsService>().InstancePerApiRequest();
            // The API task service is assembled from a fresh domain task service plus the
            // request's user, auto-assign and task type services.
            builder.Register(c => new ApiServices.TaskService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()), c.Resolve<IUserService>(), c.Resolve<ITaskAutoAssignService>(), c.Resolve<ITaskTypeService>())).As<ApiServices.ITaskService>()
                .InstancePerApiRequest();

            builder.Register(c => new TaskStatusService()).As<ITaskStatusService>().InstancePerApiRequest();
            builder.Register(c => new TaskTypeService()).As<ITaskTypeService>().InstancePerApiRequest();
            builder.Register(c => new UserService()).As<IUserService>().InstancePerApiRequest();
            builder.Register(c => new CompanyDocumentService()).As<ICompanyDocumentService>().InstancePerApiRequest();
            // The search hint service receives two distinct domain task services, one direct and
            // one inside an API task service constructed here rather than resolved, so it does not
            // share the request's ITaskService instance.
            builder.Register(c => new SearchHintService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()), new ApiServices.TaskService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()), c.Resolve<IUserService>(), c.Resolve<ITaskAutoAssignService>(), c.Resolve<ITaskTypeService>()))).As<ISearchHintService>().InstancePerApiRequest();
            // Registered as a singleton: one detector is created on first resolve and reused by
            // every request for the container's lifetime; its parameterless construction means it
            // holds no request-scoped dependencies.
            builder.Register(c => new DetectDeviceOSService()).As<IDetectDeviceOSService>().SingleInstance();
            builder.Register(c => new ExpensesExecutorsService(new DomainServices.TaskService(
                c.Resolve<DomainServices.ISettingsService>(), new TaskUploadFileService(),
                c.Resolve<ITaskAutoAssignService>()))).As<IExpensesExecutorsService>().InstancePerApiRequest();

            builder.Register(c => new AsteriskService()).As<IAsteriskService>().InstancePerApiRequest();

            builder.Register(c => new UserFieldsService()).As<IUserFieldsService>().InstancePerApiRequest();

            builder.Register(c => new CompanyFieldsService()).As<ICompanyFieldsService>().InstancePerApiRequest();

            builder.Register(c => new RolesService()).As<IRolesService>().InstancePerApiRequest();
            builder.Register(c => new AssetLinkTypeService()).As<IAssetLinkTypeService>().InstancePerApiRequest();
        }
    }
}
