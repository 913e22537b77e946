/*
 * Serves a task's change history as a paged popup table or as an Excel export, and only to users
 * who may view that task. List and Excel store the requested task id in _TaskId and then hand over
 * to the inherited table pipeline. CustomInit needs that id to load the task, check access and put
 * it in ViewData. CustomFilter limits rows to that task, and ConvertQueryToResult turns each
 * history row into a TaskDetails display row. ConvertQueryToResult and ClearComment read the task
 * from ViewData, so CustomInit must run before them.
 */
using System;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Toolkit;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LinqKit;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Mvc.Controllers;

[Security]
public class TaskHistoryController : TableController<AlraNixDataContext, TaskHistory>
{
    /// <summary>
    /// Set by List or Excel from the request string. If the string does not parse, TryParse leaves
    /// 0, and CustomInit then looks up 0 like any other id.
    /// </summary>
    protected int _TaskId;

    /// <summary>
    /// Cast with "as", so this is null when the principal's identity is of another type.
    /// </summary>
    protected IAlraNixIdentity _User
    {
        get
        {
            return Principal.Identity as IAlraNixIdentity;
        }
    }

    protected AlraNixPrincipal CurrentPrincipal
    {
        get
        {
            return Context.User as AlraNixPrincipal;
        }
    }

    public TaskHistoryController()
    {
        ConfiguratorPath = "~/xml/taskhistory.xml";
    }

    /// <summary>
    /// Parses the task id, then sets the scripts, stylesheet, popup layout and history template
    /// before the base list runs.
    /// </summary>
    public void List(string taskid)
    {
        int.TryParse(taskid, out _TaskId);

        RegisterScript("task/taskhistory.js", "jquery.jscrollpane.js", "jquery.mousewheel.js", "jquery-contained-sticky-scroll.js");
        RegisterStylesheet("history.css");
        LayoutPath = "~/views/layouts/popup.haml";
        TemplatePath = "~/views/task/history.haml";

        base.List();
    }

    /// <summary>
    /// A missing or non-numeric "tb_page" state value leaves page 0. The page size is fixed at 50
    /// and is also passed to the view.
    /// </summary>
    protected override void InitPaging()
    {
        var num = 0;
        if (!string.IsNullOrEmpty(State["tb_page"]))
        {
            int.TryParse(State["tb_page"], out num);
        }

        Page = num;
        PageSize = 50;
        ViewData["PageSize"] = PageSize;
    }

    /// <summary>
    /// Same id handling as List, but the rows go to the base Excel export instead of the popup
    /// view.
    /// </summary>
    public void Excel(string taskid)
    {
        int.TryParse(taskid, out _TaskId);
        Excel();
    }

    /// <summary>
    /// SingleOrDefault throws if more than one task has this id. A missing task and a task the user
    /// may not view both end in the same 403.
    /// </summary>
    protected override void CustomInit(AlraNixDataContext dc)
    {
        var task = dc.Tasks.SingleOrDefault(t => t.Id == _TaskId);
        if (task == null || !task.CanView(dc, _User))
        {
            throw new AlraNixWebException(403);
        }

        ViewData["task"] = task;
        ViewData["timezoneid"] = Identity.TimeZoneId;
        ViewData["trackchanges"] = true;
    }

    protected override IQueryable<TaskHistory> CustomFilter(AlraNixDataContext dc, IQueryable<TaskHistory> query)
    {
        return query.Where(q => q.TaskId == _TaskId);
    }

    protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<TaskHistory> query)
    {
        var task = ViewData["task"] as Task;
        // ToList runs the query first, so the mapping below runs in memory. It calls instance
        // helpers and makes extra per-row database lookups for workflows, service levels and
        // files. Every date is shifted to the user's time zone. A row with no editor shows
        // "AlraNix", and a row with no type gets "withouttype.gif". When ViewData has an "excel"
        // key, file links are built with the flag set to true and then have their tags removed.
        var list = query.ToList().Select(t => new TaskDetails
        {
            Id = t.Id,
            PriorityId = t.PriorityId,
            StatusId = t.StatusId,
            ServiceId = t.ServiceId,
            ParentId = t.ParentId,
            Path = t.Path,
            Name = string.IsNullOrEmpty(t.Name) ? null : t.Name.Replace("<br/>", string.Empty),
            Description = string.IsNullOrEmpty(t.Description) ? null : t.Description.Replace("<br/>", string.Empty),
            Deadline = t.Deadline.ConvertToTimeZone(Identity.TimeZoneId),
            LeftOrDead = t.ResolutionTimeLeft != null ? FormatHelper.GetDateTimeString(t.ResolutionTimeLeft) : null,
            Created = t.Created.ConvertToTimeZone(Identity.TimeZoneId),
            Changed = t.Changed.ConvertToTimeZone(Identity.TimeZoneId),
            CreatorId = t.CreatorId,
            EditorId = t.EditorId,
            CacheExecutors = t.Executors,
            Coordinators = CoordinatorsOutputFormatString(t.Coordinators),
            Participants = t.Participants,
            Files =
                ViewData.ContainsKey("excel")
                    ? Task.GetFileLinks(Task.SelectCurrentNotDeletedFiles(Task.GetFileNames(t.Files), t.Changed, dc), true)
                        .RemoveTags()
                    : Task.GetFileLinks(Task.SelectCurrentNotDeletedFiles(Task.GetFileNames(t.Files), t.Changed, dc), false),
            FileLinks = string.Empty,
            Categories = t.Categories,
            Hours = t.Hours,
            Price = t.Price,
            Assets = t.Assets,
            Comment = ClearComment(dc, task, t.Comment),
            HasAttachment = !string.IsNullOrEmpty(t.Files),
            AttachmentIcon = Task.HasNotCurrentDeletedAttachments(t.Files, t.Changed, dc),
            PriorityName = t.Priority.Name,
            StatusName = t.Status.Name,
            StatusIcon = t.Status.Image16,
            PriorityIcon = t.Priority.Image16,
            ServiceName = t.Service.Name,
            TypeName = t.TaskType != null ? t.TaskType.Name : "",
            TypeIcon = t.TaskType != null ? t.TaskType.Image16 : "withouttype.gif",
            CreatorName = t.Creator.Name,
            EditorName = t.Editor != null ? t.Editor.Name : "AlraNix",
            Lifetime = string.Empty,
            ReactionOverdue = t.ReactionOverdue,
            ResolutionOverdue = t.ResolutionOverdue,
            Closed = t.Closed.ConvertToTimeZone(Identity.TimeZoneId),
            Escalated = t.Escalated,
            Data = GetData(t.TaskType, t.Data)?.ToString(),
            EvaluationName = t.Evaluation != null ? t.Evaluation.Name : "",
            ExecutorGroup = t.ExecutorGroup != null ? t.ExecutorGroup.Name : "",
            ResolutionDateFact = t.ResolutionDateFact.ConvertToTimeZone(Identity.TimeZoneId),
            ReactionDate = t.ReactionDate.ConvertToTimeZone(Identity.TimeZoneId),
            ReactionDateFact = t.ReactionDateFact.ConvertToTimeZone(Identity.TimeZoneId),
            Workflow = t.WorkflowId == null ? "" : GetWorkflowDescription(dc, (int) t.WorkflowId),
            ServiceLevel = t.ServiceLevelId == null ? "" : GetServiceLevelDescription(dc, (int) t.ServiceLevelId),
            StringData = GetStringData(t.TaskType, t.Data),
            DeviceName = GetDeviceName(t.DeviceOS),
            DeviceVersion = t.DeviceVer,
            MassIncidents = t.MassIncidents,
            CompletionStatus = t.CompletionStatus
        }).ToList();

        // Ids of history rows created within the last 14 days that the current user has not visited;
        // a row created on the 1st qualifies until the 15th. The view reads them from
        // ViewData.
        ViewData["newtasks"] = query.Where(q =>
            q.Created.AddDays(14) > DateTime.Now && !dc.VisitedTasks.Where(vt => vt.UserId == _User.Id).Select(vt => vt.TaskId).Contains(q.Id)).Select(q => q.Id).ToList().ToArray();

        // The mapped list is returned as an in-memory queryable, so the base class handles it like
        // a query result.
        return list.AsQueryable();
    }

    /// <summary>
    /// Null and DeviceOS.Default give null. Any other value builds a "Common" resource key from the
    /// enum member's name followed by "Application".
    /// </summary>
    private static string GetDeviceName(int? deviceOs)
    {
        var deviceOsConverted = (DeviceOS?) deviceOs;

        if (deviceOsConverted.HasValue && deviceOsConverted != DeviceOS.Default)
        {
            return ResourceHelper.GeneralResource("Common", $"{deviceOsConverted}Application");
        }

        return null;
    }

    /// <summary>
    /// If the workflow no longer exists, the raw id is shown. Otherwise its name is put into the
    /// "Task.WorkflowHistory" resource format.
    /// </summary>
    private static string GetWorkflowDescription(AlraNixDataContext dc, int workflowId)
    {
        var workflow = dc.Workflows.FirstOrDefault(w => w.Id == workflowId);
        if (workflow == null)
            return workflowId.ToString();
        
        return string.Format(ResourceHelper.GeneralResource("Task.WorkflowHistory"), workflow.Name);
    }

    /// <summary>
    /// Works like GetWorkflowDescription, with the raw id as the fallback and
    /// "Task.ServiceLevelHistory" as the format.
    /// </summary>
    private static string GetServiceLevelDescription(AlraNixDataContext dc, int serviceLevelId)
    {
        var serviceLevel = dc.ServiceLevels.FirstOrDefault(w => w.Id == serviceLevelId);
        if (serviceLevel == null)
            return serviceLevelId.ToString();

        return string.Format(ResourceHelper.GeneralResource("Task.ServiceLevelHistory"), serviceLevel.Name);
    }

    /// <summary>
    /// Assumes a non-null task with a Service, as stored by CustomInit.
    /// </summary>
    private string ClearComment(AlraNixDataContext dc, Task task, string comment)
    {
        var role = task.Service.GetUserRole(dc, _User.Id);

        // && binds tighter than ||, so a non-empty comment is kept if the user has the Executor
        // role on the task's service or if the comment does not end with "[INTERNAL]". All
        // "[INTERNAL]" markers are then removed. For example, "Fixed[INTERNAL]" becomes "" for a
        // non-executor and "Fixed" for an executor.
        var clearComment = !string.IsNullOrEmpty(comment) && (role != null && role.TypeId == (int)Domain.Enums.RoleType.Executor || !comment.EndsWith("[INTERNAL]"))
            ? comment.Replace("[INTERNAL]", "")
            : "";

        // Only comments that begin with "[SYSTEM]" go through the regex.
        if (!clearComment.StartsWith("[SYSTEM]"))
            return clearComment;

        // Each "[SYSTEM]…[/SYSTEM]" block becomes one newline. The lazy match stops at the first
        // closing tag, so "[SYSTEM]a[/SYSTEM]b" becomes a newline followed by "b". Because "."
        // does not match a newline, a block that spans lines is left unchanged.
        var regex = new Regex(@"\[SYSTEM\](.+?)\[/SYSTEM\]");

        return regex.Replace(clearComment, Environment.NewLine);
    }

    /// <summary>
    /// Puts a newline and an HTML break after every comma. A null input stays null.
    /// </summary>
    private string CoordinatorsOutputFormatString(string coordinators)
    {
        return coordinators?.Replace(@",", ",\n<br>\n");
    }

    /// <summary>
    /// Works on a deep copy, so the stored history XML is never changed. Each direct "field" child
    /// gets the value "Name:  value\n ", with the value formatted by field type. Fields whose id
    /// matches no field of the task type are left as they are. If either argument is null, the
    /// element is returned unchanged.
    /// </summary>
    public XElement GetData(TaskType taskType, XElement element)
    {
        if (element == null || taskType == null)
        {
            return element;
        }

        var element2 = new XElement(element);
        var fields = taskType.TaskTypeFields.ToList();

        foreach (var item in element2.Elements("field"))
        {
            // Convert.ToInt32 returns 0 for a missing id attribute and throws for a non-numeric
            // one.
            var fieldId = Convert.ToInt32((string) item.Attribute("id"));
            var taskTypeField = fields.FirstOrDefault(f => f.Id == fieldId);
            if (taskTypeField == null)
            {
                continue;
            }

            switch (taskTypeField.FieldTypeId)
            {
                // The stored value is a key into the field's combobox dictionary. An empty or
                // unknown key gives empty text.
                case 5:
                    var text = "";
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        var dictionaryComboboxValues = taskTypeField.GetDictionaryComboboxValues();
                        if (dictionaryComboboxValues.ContainsKey(item.Value))
                        {
                            text = dictionaryComboboxValues[item.Value];
                        }
                    }

                    item.SetValue(taskTypeField.Name + ":  " + text + "\n ");
                    break;
                // Only "True" or "Да" count as yes. Any other value, including an empty one, shows
                // as no.
                case 4:
                    item.SetValue(
                        string.Format("{0}:  {1}\n ", taskTypeField.Name,
                            item.Value == "True" || item.Value == "Да"
                                ? HtmlHelper.Resource("Common.Yes")
                                : HtmlHelper.Resource("Common.No")));

                    break;
                case 6:
                    item.SetValue(taskTypeField.Name + ":  " + item.Value.RemoveTags() + "\n ");
                    break;
                // The stored text is converted to the user's time zone.
                case 3:
                    item.SetValue(taskTypeField.Name + ":  " + item.Value.ToUserTimeZone(Identity.TimeZoneId) + "\n ");
                    break;
                default:
                    item.SetValue(taskTypeField.Name + ":  " + item.Value + "\n ");
                    break;
            }
        }

        return element2;
    }

    /// <summary>
    /// Writes one line per field defined on the task type, not per element in the data, so a field
    /// with no stored value still appears with an empty value. A null type gives an empty string,
    /// and so does null data, because the loop breaks on its first pass. Unlike GetData, values of
    /// type 6 are not stripped of tags, and the yes/no labels come from ResourceHelper.
    /// </summary>
    private string GetStringData(TaskType taskType, XElement data)
    {
        var sb = new StringBuilder();
        if (taskType == null)
            return string.Empty;

        foreach (var taskTypeField in taskType.TaskTypeFields)
        {
            if (data == null)
                break;

            // Searches all descendants, not only direct children, and takes the first element
            // whose id matches. An element with no id attribute is skipped.
            var element = data.DescendantNodes()
                .Select(n => new { n, xElement = n as XElement })
                .Where(a => a.xElement != null && a.n.NodeType == System.Xml.XmlNodeType.Element
                                               && (string)a.xElement.Attribute("id") == taskTypeField.Id.ToString(CultureInfo.InvariantCulture)).Select(a => a.n)
                .FirstOrDefault() as XElement;

            var fieldValue = element?.Value ?? string.Empty;
            switch (taskTypeField.FieldTypeId)
            {
                case 5:
                    // The combobox dictionary is fetched twice, once for the key check and once
                    // for the lookup.
                    fieldValue = !string.IsNullOrEmpty(fieldValue) && taskTypeField.GetDictionaryComboboxValues().ContainsKey(fieldValue)
                        ? taskTypeField.GetDictionaryComboboxValues()[fieldValue]
                        : "";

                    break;
                case 4:
                    fieldValue = fieldValue == "True" || fieldValue == "Да" ? ResourceHelper.GeneralResource("Common.Yes") : ResourceHelper.GeneralResource("Common.No");
                    break;
                case 3:
                    fieldValue = fieldValue.ToUserTimeZone(Identity.TimeZoneId);
                    break;
            }

            // Each entry is "Name: value\n " followed by AppendLine's Environment.NewLine. For
            // example, field "Size" with value "10" gives "Size: 10\n " and then the newline.
            sb.AppendLine(string.Format("{0}: {1}\n ", taskTypeField.Name, fieldValue));
        }

        return sb.ToString();
    }
}
