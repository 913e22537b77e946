using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CommonHelpers = AlraNix.Common.Helpers;
using HelpersAlraNix = AlraNix.Helpers;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notification;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Security.Domain;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
    }
}
