using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Enums;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Parsers.Factories.Interfaces;
using AlraNix.API.Domain.Parsers.Models;
using AlraNix.API.Domain.Services.Helpers;
using AlraNix.API.Domain.Services.Interfaces;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common;
using AlraNix.Common.Constants;
using AlraNix.Common.Enums;
using AlraNix.Common.Models.Mail;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Services.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using Newtonsoft.Json;


namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// Сервис, содержащий логику обработки жизненного цикла заявок.
    /// </summary>
    public partial class TaskLifetimeService : BaseService, ITaskLifetimeService
    {
    }
}
