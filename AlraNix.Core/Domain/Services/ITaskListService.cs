/*
 * Builds task lists. It narrows a task query by user, service and archive state, searches and
 * sorts it, and converts the result to TaskDetails rows for display or Excel. It also serves hint
 * views and task trees for a single task. GetServicesRoles takes no arguments, so its result comes
 * from state the implementation keeps, not from the call.
 */
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services;

public interface ITaskListService
{
    /// <summary>
    /// Defaults are serviceId 0, archive false, a null tableState and taskIssuanceOfSearch 100.
    /// </summary>
    IQueryable<Task> FilterTasksByUser(AlraNixDataContext dc, IQueryable<Task> query, IAlraNixIdentity identity, int serviceId = 0, bool archive = false, TableState tableState = null, int taskIssuanceOfSearch = 100);
    void SetServicesRoles(AlraNixDataContext dc, IAlraNixIdentity identity, int serviceId = 0, bool archive = false);
    /// <summary>
    /// order is a string; columns defaults to null.
    /// </summary>
    public IQueryable<Task> Sorting(AlraNixDataContext dc, IQueryable<Task> query, string order, IAlraNixIdentity identity, TaskCustomColumn[] columns = null);
    /// <summary>
    /// The Task alias names only the non-generic domain entity, so
    /// Task&lt;List&lt;TaskDetails&gt;&gt; still resolves by arity to
    /// System.Threading.Tasks.Task&lt;T&gt;.
    /// </summary>
    Task<List<TaskDetails>> ConvertTasksToTaskDetailsAsync(AlraNixDataContext dc, IQueryable<Task> taskQuery, IEnumerable<string> columns, TaskCustomColumn[] customColumns, int serviceId, string userTimeZoneId, bool excel, IAlraNixIdentity identity);
    public Filter<Task> GetTaskFilter(AlraNixDataContext dc, Service service, IEnumerable<TaskTypeView> taskTypes, IAlraNixPrincipal principal, bool render = true);
    ITaskViewModel GetTaskHintView(int taskId, bool withoutmark, AlraNixDataContext dc, IAlraNixIdentity identity);
    /// <summary>
    /// Same as the overload above, plus extendSettings, a dictionary of extra values keyed by
    /// string.
    /// </summary>
    ITaskViewModel GetTaskHintView(int taskId, bool withoutmark, AlraNixDataContext dc, IAlraNixIdentity identity, Dictionary<string, object> extendSettings);
    /// <summary>
    /// isParentMode selects a mode for building the tree around taskId.
    /// </summary>
    List<TaskTreeView> GetTaskTreeView(int taskId, bool isParentMode, AlraNixDataContext dc, IAlraNixIdentity identity);

    /// <summary>
    /// Here taskIssuanceOfSearch has no default, unlike in FilterTasksByUser; isLikeSearch defaults
    /// to false.
    /// </summary>
    public IQueryable<Task> Search(AlraNixDataContext dc, IQueryable<Task> query, string searchWords, int taskIssuanceOfSearch, IAlraNixIdentity identity, bool isLikeSearch = false);

    /// <summary>
    /// Besides the query and state, it takes a prepared map of user ids to strings and a list of
    /// task ids.
    /// </summary>
    Task<List<TaskDetails>> TaskDetailsForExcel(AlraNixDataContext dc, IQueryable<Task> taskQuery, TableState tableState, int serviceId, string userTimeZoneId, IAlraNixIdentity identity
        , Dictionary<int, string> users, List<int> taskIds);

    /// <summary>
    /// Takes no arguments and returns a map from int to int.
    /// </summary>
    Dictionary<int, int> GetServicesRoles();
}
