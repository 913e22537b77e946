/*
 * Coordinates several users editing the same task form in real time over SignalR. Each connection
 * names its task in the "taskId" query string and joins a group keyed by the database name from
 * the request header plus that id. A process-wide dictionary tracks who is in each group, and a
 * shared list of short-lived submit locks guards against overlapping submissions; both are only
 * touched under one static lock object. Hub methods relay block edits and block state between
 * members. Static helpers, called with an IHubContext from outside a hub call, lock and unlock the
 * form, check whether a submit may proceed, and broadcast new task versions.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Hubs
{
    /// <summary>
    /// Every hub instance shares the static state below, so presence and submit locks are visible
    /// across all connections in the process.
    /// </summary>
    public class TaskFormHub : Hub
    {
        /// <summary>
        /// The hub counts as enabled unless the setting is exactly "false" in any letter case; a
        /// missing setting leaves it enabled.
        /// </summary>
        public static readonly bool IsEnable = ConfigurationHelper.AppSettings["hubConfig_Enable"]?.ToLowerInvariant() != "false";

        /// <summary>
        /// Guards both taskForms and submitedTaskForm, which plain Dictionary and List instances
        /// cannot do for themselves across threads.
        /// </summary>
        static readonly object _lockObject = new object();

        /// <summary>
        /// Maps a group name (database name plus task id) to the connections currently on that
        /// form; one connection appears at most once per list.
        /// </summary>
        static readonly Dictionary<string, List<TaskFormUserInfo>> taskForms = new Dictionary<string, List<TaskFormUserInfo>>();

        /// <summary>
        /// Pending submit locks, one added per LockTaskFormByUser call, removed on unlock or when a
        /// later submit check finds one older than a minute.
        /// </summary>
        static readonly List<TaskFormLockSubmit> submitedTaskForm = new List<TaskFormLockSubmit>();


        /// <summary>
        /// Connections without a positive numeric taskId are accepted but never join a form group.
        /// </summary>
        public override async Task OnConnectedAsync()
        {
            if (int.TryParse(Context.GetHttpContext().Request.Query["taskId"], out int taskId) && taskId > 0)
            {
                joinTaskForm(this, taskId);
            }

            await base.OnConnectedAsync();
        }

        /// <summary>
        /// When the query carries a task, the leaver is removed from that task only, and the
        /// remaining members get the new user list plus who left. Otherwise the connection is
        /// removed from every tracked task.
        /// </summary>
        public override Task OnDisconnectedAsync(Exception exception)
        {
            if(int.TryParse(Context.GetHttpContext().Request.Query["taskId"], out int taskId) && taskId > 0)
            {
                Groups.RemoveFromGroupAsync(Context.ConnectionId, AppServicesHelper.GetDbNameFromXHeader() + taskId.ToString());

                // Presence is updated only for connections whose identity is IAlraNixIdentity.
                if (Context.User.Identity is IAlraNixIdentity identity)
                {
                    var result = new List<object>();
                    lock (_lockObject)
                    {
                        if (taskForms.TryGetValue(AppServicesHelper.GetDbNameFromXHeader() + taskId.ToString(), out var users))
                        {
                            var u = users.FirstOrDefault(p => p.ConnectionId == Context.ConnectionId);
                            if (u != null)
                            {
                                users.Remove(u);
                            }

                            foreach (var u2 in users)
                            {
                                result.Add(new { ConnectionId = u2.ConnectionId, UserId = u2.UserId, userName = u2.userName });
                            }
                        }

                        // The broadcast happens inside the lock so the list sent matches the state
                        // just changed.
                        Clients.Group(AppServicesHelper.GetDbNameFromXHeader() + taskId.ToString()).SendAsync("onFormInfo", result, new { ConnectionId = Context.ConnectionId, UserId = identity.Id, userName = identity.Name });
                    }
                }
            }
            else
            {
                lock (_lockObject)
                {
                    // Lists are emptied in place but never removed, so a task's key stays in the
                    // dictionary after its last user leaves.
                    foreach (var tf in taskForms.Keys)
                    {
                        taskForms[tf].RemoveAll(p => p.ConnectionId == Context.ConnectionId);
                    }
                }
            }

            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Joining runs in three steps. First the caller is told to push its own block state to the
        /// group. Then the full user list goes to everyone. Finally the other members are asked to
        /// send their block state to the new connection.
        /// </summary>
        void joinTaskForm(TaskFormHub hub, int taskId)
        {
            if (hub.Context.User.Identity is IAlraNixIdentity identity)
            {
                // Waited on so group membership is in place before any group messages below are
                // sent.
                Groups.AddToGroupAsync(hub.Context.ConnectionId, AppServicesHelper.GetDbNameFromXHeader() + taskId.ToString()).Wait();

                List<object> result = new List<object>();

                lock (_lockObject)
                {
                    hub.Clients.Caller.SendAsync("onSendSelfBlocksToGroup");

                    if (!taskForms.TryGetValue(AppServicesHelper.GetDbNameFromXHeader() + taskId.ToString(), out var users))
                    {
                        users = new List<TaskFormUserInfo>();
                        taskForms.Add(AppServicesHelper.GetDbNameFromXHeader() + taskId.ToString(), users);
                    }

                    // A reconnect with the same connection id does not add a duplicate entry.
                    if (!users.Any(p => p.ConnectionId == hub.Context.ConnectionId))
                    {
                        users.Add(new TaskFormUserInfo { ConnectionId = hub.Context.ConnectionId, UserId = identity.Id, userName = identity.Name });
                    }


                    foreach (var u in users)
                    {
                        // Unlike the disconnect message, each entry here also carries the database
                        // name.
                        result.Add(new { ConnectionId = u.ConnectionId, UserId = u.UserId, userName = u.userName, dbName = AppServicesHelper.GetDbNameFromXHeader() });
                    }

                    getGroup(hub, taskId).SendAsync("onFormInfo", result);
                }
            }

            // This runs even when the identity check above fails, and it excludes the new
            // connection so only existing members answer it.
            getGroup(hub, taskId, Context.ConnectionId).SendAsync("onSendSelfBlocksToUser", Context.ConnectionId);
        }

        private static IClientProxy getGroup(TaskFormHub hub, int taskId, string excludeConnectionId = "")
        {
            return getGroup(hub, taskId.ToString(), excludeConnectionId);
        }

        /// <summary>
        /// An empty or null excludeConnectionId sends to the whole group; otherwise that one
        /// connection is left out.
        /// </summary>
        private static IClientProxy getGroup(TaskFormHub hub, string taskId, string excludeConnectionId = "")
        {
            if (string.IsNullOrEmpty(excludeConnectionId))
            {
                return hub.Clients.Group(AppServicesHelper.GetDbNameFromXHeader() + taskId);
            }
            else
            {
                return hub.Clients.GroupExcept(AppServicesHelper.GetDbNameFromXHeader() + taskId, excludeConnectionId);
            }
        }

        private static IClientProxy getGroup(IHubContext<TaskFormHub> hubContext, int taskId, string excludeConnectionId = "", bool onlyTaskId = false)
        {
            return getGroup(hubContext, taskId.ToString(), excludeConnectionId, onlyTaskId);
        }

        /// <summary>
        /// With onlyTaskId true the caller has already prefixed the database name, so it is not
        /// added a second time. Callers running off the request thread use this to pass a header
        /// they captured earlier.
        /// </summary>
        private static IClientProxy getGroup(IHubContext<TaskFormHub> hubContext, string taskId, string excludeConnectionId = "", bool onlyTaskId = false)
        {
            if (string.IsNullOrEmpty(excludeConnectionId))
            {
                return hubContext.Clients.Group((onlyTaskId ? "" : AppServicesHelper.GetDbNameFromXHeader()) + taskId);
            }
            else
            {
                return hubContext.Clients.GroupExcept((onlyTaskId ? "" : AppServicesHelper.GetDbNameFromXHeader()) + taskId, excludeConnectionId);
            }
        }

        /// <summary>
        /// Reports a change when exactly one value is null, or when the two values differ at
        /// whole-second precision. For example, 10:00:00.100 against 10:00:00.900 gives false,
        /// while 10:00:00 against 10:00:01 gives true.
        /// </summary>
        public static bool CheckIsChangeTask(DateTime? d1, DateTime? d2)
        {
            if (d1 == null && d2 == null)
            {
                return false;
            }

            if ((d1 == null && d2 != null) || (d1 != null && d2 == null))
            {
                return true;
            }

            return
                d1.Value.Year != d2.Value.Year
                || d1.Value.Month != d2.Value.Month
                || d1.Value.Day != d2.Value.Day
                || d1.Value.Hour != d2.Value.Hour
                || d1.Value.Minute != d2.Value.Minute
                || d1.Value.Second != d2.Value.Second
                ;
        }

        /// <summary>
        /// Forwards one block edit to every other member of the caller's task group, tagged with
        /// the sender's connection and user.
        /// </summary>
        public void BlockChanged(string blockName, string action, object data)
        {
            if (Context.User.Identity is IAlraNixIdentity identity && int.TryParse(Context.GetHttpContext().Request.Query["taskId"], out int taskId) && taskId > 0)
            {
                getGroup(this, taskId, Context.ConnectionId).SendAsync("onBlockChanged", action, Context.ConnectionId, blockName, identity.Id, identity.Name, data);
            }
        }

        /// <summary>
        /// Replies to "onSendSelfBlocksToGroup": the caller's full block state goes to everyone
        /// else in its group.
        /// </summary>
        public void SendSelfBlocksStateToGroup(List<object> result)
        {
            if (Context.User.Identity is IAlraNixIdentity identity && int.TryParse(Context.GetHttpContext().Request.Query["taskId"], out int taskId) && taskId > 0)
            {
                getGroup(this, taskId, Context.ConnectionId).SendAsync("updateAllBlockStateByUser", Context.ConnectionId, identity.Id, identity.Name, result); 
            }
        }

        /// <summary>
        /// Replies to "onSendSelfBlocksToUser": the caller's block state goes only to the newly
        /// joined connection.
        /// </summary>
        public void SendSelfBlocksStateToUser(string userConnectionId, List<object> result)
        {
            if (Context.User.Identity is IAlraNixIdentity identity && int.TryParse(Context.GetHttpContext().Request.Query["taskId"], out int taskId) && taskId > 0)
            {
                Clients.Client(userConnectionId).SendAsync("updateAllBlockStateByUser", Context.ConnectionId, identity.Id, identity.Name, result);
            }
        }

        /// <summary>
        /// Loads the data saved for the task relative to the client's formVersion and returns it to
        /// the caller alone, with the change time converted to the user's time zone.
        /// </summary>
        public void GetVersionData(int formVersion)
        {
            if (Context.User.Identity is IAlraNixIdentity identity && int.TryParse(Context.GetHttpContext().Request.Query["taskId"], out int taskId) && taskId > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    var data = new TaskFormSubmitedData(dc, taskId, identity, formVersion);

                    Clients.Caller.SendAsync("onVersionChangedData", data.EditorId, data.EditorName, FormatHelper.ConvertToTimeZone(data.Changed, identity.TimeZoneId).ToString(), data.Version, data.Data);
                }
            }
        }

        /// <summary>
        /// Records a submit lock for the task and tells the rest of the group the form is locked by
        /// this user. The work runs in the background, and any exception there is swallowed.
        /// </summary>
        public static void LockTaskFormByUser(IHubContext<TaskFormHub> _hubContext, int taskId, string connectionId, IAlraNixIdentity identity)
        {
            // Read on the calling thread before Task.Run, so the background work uses the value
            // from the call site rather than reading it again there.
            var header = AppServicesHelper.GetDbNameFromXHeader();

            Task.Run(() => {
                try
                {
                    if (taskId > 0)
                    {
                        lock (_lockObject)
                        {
                            // SubmitDate is local time, which is the clock the one-minute check in
                            // the CanSubmit methods also compares against.
                            submitedTaskForm.Add(new TaskFormLockSubmit { SubmitDate = DateTime.Now, TaskId = taskId, UserId = identity.Id, UserName = identity.Name });
                        }

                        string date = FormatHelper.ToDateString(FormatHelper.ConvertToTimeZone(DateTime.Now, identity.TimeZoneId));

                        getGroup(_hubContext, header + taskId.ToString(), connectionId, true).SendAsync("lockForm", identity.Id, identity.Name, date);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Clears the task's submit lock, then either broadcasts the new stored version (submited
        /// true) or an "unlockForm" message naming who unlocked. The sender's connection is
        /// excluded in both cases.
        /// </summary>
        public static void UnlockTaskFormByUser(IHubContext<TaskFormHub> _hubContext, int taskId, string connectionId, int whoUserId, string whoUserName, IAlraNixIdentity currentIdentity, HashSet<string> taskBlockChanged = null, bool submited = false)
        {
            {
                // The connection string and header are captured before Task.Run for the same
                // reason as in LockTaskFormByUser.
                var connectionString = AlraNixDataContext.ConnectionString;
                var header = AppServicesHelper.GetDbNameFromXHeader();

                Task.Run(() => {
                    try
                    {
                        if (taskId > 0)
                        {
                            lock (_lockObject)
                            {
                                // Only the first lock found for the task is removed, so repeated
                                // lock calls leave the remaining entries behind.
                                var submitedForm = submitedTaskForm.FirstOrDefault(p => p.TaskId == taskId);
                                if (submitedForm != null)
                                {
                                    submitedTaskForm.Remove(submitedForm);
                                }
                            }

                            if (submited)
                            {
                                SendToGroupTaskVersionChanged(_hubContext, header, taskId, connectionString, connectionId);
                            }
                            else
                            {
                                getGroup(_hubContext, header + taskId.ToString(), connectionId, true).SendAsync("unlockForm", whoUserId, whoUserName, DateTime.Now);
                            }
                        }
                    }
                    catch { }
                });
            }
        }

        public static void SendToGroupTaskVersionChanged(IHubContext<TaskFormHub> _hubContext, int taskId, string excludeConnectionId = "")
        {
            using (var dc = new AlraNixDataContext())
            {
                SendToGroupTaskVersionChanged(_hubContext, dc, taskId, excludeConnectionId);
            }
        }

        /// <summary>
        /// Opens its own data context from the captured connection string, which lets it run off
        /// the request thread. First throws if the task id does not exist.
        /// </summary>
        public static void SendToGroupTaskVersionChanged(IHubContext<TaskFormHub> _hubContext, string header, int taskId, string connectionString, string excludeConnectionId = "")
        {
            using (var dc = new AlraNixDataContext(connectionString, false))
            {
                var version = dc.Tasks.Where(p => p.Id == taskId).Select(s => s.Version).First();

                getGroup(_hubContext, header + taskId.ToString(), excludeConnectionId, true).SendAsync("onVersionChanged", version);
            }
        }

        /// <summary>
        /// Uses the caller's context, and the database name is read here through getGroup rather
        /// than passed in.
        /// </summary>
        public static void SendToGroupTaskVersionChanged(IHubContext<TaskFormHub> _hubContext, AlraNixDataContext dc, int taskId, string excludeConnectionId = "")
        {
            var version = dc.Tasks.Where(p => p.Id == taskId).Select(s => s.Version).First();

            getGroup(_hubContext, taskId, excludeConnectionId, onlyTaskId: false).SendAsync("onVersionChanged", version);
        }

        /// <summary>
        /// Returns false for task id 0, and also when the stored version is newer than the
        /// client's, in which case that client alone is sent the new version. It also returns false
        /// while a lock for the task is under a minute old. A lock older than that is discarded and
        /// the submit allowed.
        /// </summary>
        public static async Task<bool> CanSubmitTaskForm(IHubContext<TaskFormHub> _hubContext, AlraNixDataContext dc, int taskId, string connectionId, int formVersion, IAlraNixIdentity identity)
        {
            return await Task.Run(() =>
            {
                
                if (taskId == 0)
                {
                    return false;
                }

                lock (_lockObject)
                {
                    // The version query runs inside the lock, so the version check and the lock
                    // check are decided together.
                    var version = dc.Tasks.Where(p => p.Id == taskId).Select(s => s.Version).First();

                    if (version > formVersion)
                    {
                        _hubContext.Clients.Client(connectionId).SendAsync("onVersionChanged", version);

                        return false;
                    }

                    // Despite the name, this is one minute ago. A lock taken at 12:00:30 blocks
                    // submits until just after 12:01:30.
                    var lastSecond = DateTime.Now.AddMinutes(-1);
                    var submitTask = submitedTaskForm.FirstOrDefault(p => p.TaskId == taskId);
                    if (submitTask != null && lastSecond < submitTask.SubmitDate)
                    {
                        return false;
                    }

                    if (submitTask != null)
                    {
                        submitedTaskForm.Remove(submitTask);
                    }

                    return true;
                }
            });
        }

        /// <summary>
        /// Unlike CanSubmitTaskForm, a stale form is not reported through SignalR. The result
        /// itself carries the newer editor, time, version and data, with Can left false.
        /// </summary>
        public static async Task<CanSubmitTaskFormResult> CanSubmitTaskFormWithChanges(AlraNixDataContext dc, int taskId, string connectionId, int formVersion, IAlraNixIdentity identity)
        {
            var result = new CanSubmitTaskFormResult()
            {
                Can = false
            };

            if (taskId == 0)
            {
                return result;
            }


            // FirstOrDefaultAsync yields 0 for a missing task, which any non-negative formVersion
            // passes, so the lock check then decides.
            var version = await dc.Tasks.Where(p => p.Id == taskId).Select(s => s.Version).FirstOrDefaultAsync();

            result.Version = version;

            if (version > formVersion)
            {
                var data = new TaskFormSubmitedData(dc, taskId, identity, formVersion);

                result.EditorId = data.EditorId;
                result.EditorName = data.EditorName;
                result.Date = FormatHelper.ConvertToTimeZone(data.Changed, identity.TimeZoneId).ToString();
                result.Version = data.Version;
                result.Data = data.Data;

                return result;
            }

            // The version was read outside the lock here, so only the submit-lock check is done
            // atomically.
            lock (_lockObject)
            {
                var lastSecond = DateTime.Now.AddMinutes(-1);
                var submitTask = submitedTaskForm.FirstOrDefault(p => p.TaskId == taskId);
                if (submitTask != null && lastSecond < submitTask.SubmitDate)
                {
                    return result;
                }

                if (submitTask != null)
                {
                    submitedTaskForm.Remove(submitTask);
                }

                result.Can = true;

                return result;
            }
        }
    }

    /// <summary>
    /// Outcome of CanSubmitTaskFormWithChanges. Version is always the stored version. The editor
    /// fields and Data are filled only when the client's form is stale, and Token is never set by
    /// this hub.
    /// </summary>
    public class CanSubmitTaskFormResult
    {
        public bool Can { get; set; }
        public int? EditorId { get; set; }
        public string EditorName { get; set; }
        public string Date { get; set; }
        public int Version { get; set; }
        public Dictionary<string, object> Data { get; set; }
        public string Token { get; set; }
    }
}
