using AlraNix.Domain.Services;

namespace AlraNix.API.Domain.Services;

public partial class TaskLifetimeService: BaseService, ITaskLifetimeService
{
    /// <summary>
    /// Settings store received at construction; not read in this file.
    /// </summary>
    private readonly ISettingsService _settingsService;
    
    public TaskLifetimeService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }
}
