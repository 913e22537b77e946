/*
 * Keeps the settings service handed to the constructor in a read-only field, where the instance's
 * members can reach it.
 */
using AlraNix.Domain.Services;

namespace AlraNix.API.Domain.Services;

public partial class TaskLifetimeService: BaseService, ITaskLifetimeService
{
    private readonly AlraNix.Domain.Services.ISettingsService _settingsService;
    
    public TaskLifetimeService(AlraNix.Domain.Services.ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }
}
