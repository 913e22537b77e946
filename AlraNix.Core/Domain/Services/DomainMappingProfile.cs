using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AutoMapper;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Maps the domain services use: entity, view and submit models pass values through their common interface.
    /// </summary>
    public class DomainMappingProfile : Profile
    {
        public DomainMappingProfile()
        {
            CreateMap<ICategory, ICategory>();
            CreateMap<CategorySubmitModel, Category>();
            CreateMap<ISmtp, ISmtp>();
            CreateMap<IBotRule, IBotRule>();
            CreateMap<IBotAccount, IBotAccount>();
            CreateMap<IExecutorGroup, IExecutorGroup>();
            CreateMap<IServiceCategory, IServiceCategory>();
            CreateMap<ITaskType, ITaskType>();
            CreateMap<ITypeSettingsView, TaskTypeSettingsView>();
            CreateMap<TaskTypeComplexOrderTemplate, TaskTypeComplexOrderViewModel>();
            CreateMap<TaskTypeComplexOrderSubmitModel, TaskTypeComplexOrderTemplate>();
        }
    }
}
