/*
 * Declares one part of a task service class that derives from BaseService and implements
 * ITaskService. The constructor receives five services and keeps them in read-only fields for the
 * class's methods to use.
 */
using System.Web;
using System.Data.Common;

using Newtonsoft.Json;


using AlraNix.Domain;

namespace AlraNix.API.Domain.Services {
    public partial class TaskService : BaseService, ITaskService {
        #region Variables
        /// <summary>
        /// Fully qualified so it is not confused with the ITaskService interface that this class
        /// implements.
        /// </summary>
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;
        private readonly IUserService _userService;
        private readonly AlraNix.Domain.Services.ITaskAutoAssignService _autoAssignService;
        private readonly ITaskTypeService _taskTypeService;
        private readonly AlraNix.Domain.Services.IMeetingTaskService _meetingTaskService;
        #endregion

        #region Constructors
        /// <summary>
        /// Stores each argument as given, with no null check.
        /// </summary>
        public TaskService(AlraNix.Domain.Services.ITaskService alraNixTaskService, IUserService userService, AlraNix.Domain.Services.ITaskAutoAssignService autoAssignService, ITaskTypeService taskTypeService, AlraNix.Domain.Services.IMeetingTaskService meetingTaskService) {
            _alraNixTaskService = alraNixTaskService;
            _userService = userService;
            _autoAssignService = autoAssignService;
            _taskTypeService = taskTypeService;
            _meetingTaskService = meetingTaskService;
        }
        #endregion
    }
}
