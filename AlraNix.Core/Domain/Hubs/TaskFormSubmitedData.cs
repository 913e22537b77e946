/*
 * Builds, for one task, a set of values keyed by block name that holds only the blocks changed
 * since a given version. A static registry maps lowercased block names to delegates that produce
 * values. The static constructor fills the universal entries, and AddTaskTypeCustomAction adds
 * entries for each controller. Each constructor loads the task by id and calls Init, which takes
 * the changed block names from the caller or from the task's history rows. Init then runs the
 * matching delegate for each system block and reads custom field values from task attributes,
 * storing every result in Data next to the task's editor, change time and version.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Hubs
{
    /// <summary>
    /// Instances are filled once by a constructor; the metadata setters are private, while Data can
    /// still be written through the indexer.
    /// </summary>
    public class TaskFormSubmitedData: ITaskFormSubmitedData
    {
        /// <summary>
        /// Computes one block's value from the data context, the instance being filled, the task,
        /// the history rows chosen by Init and the optional identity; the result is stored in Data
        /// under the block name. Init walks a HashSet, so a delegate can't count on other blocks
        /// already being in Data.
        /// </summary>
        public delegate object GetNewValueDelegate(AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity = null);

        public class CustomActionAttribute : Attribute
        { }

        /// <summary>
        /// Universal actions keyed by lowercased block name; Init tries them before any controller
        /// action of the same name.
        /// </summary>
        private static readonly Dictionary<string, GetNewValueDelegate> _actions = new();
        /// <summary>
        /// Outer key is the task type's controller name as given (not lowercased, compared
        /// case-sensitively); inner key is the lowercased block name.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, GetNewValueDelegate>> _typeCustomActions = new();

        public static void AddAction(string blockName, GetNewValueDelegate cd)
        {
            // The name is lowercased for both the check and the key, so a later registration of
            // the same name in any casing is ignored and the first delegate stays.
            if (!_actions.ContainsKey(blockName.ToLower()))
                _actions.Add(blockName.ToLower(), cd);
        }

        public static void AddTaskTypeCustomAction(string controllerName, string blockName, GetNewValueDelegate cd)
        {
            Dictionary<string, GetNewValueDelegate> ctype_actions = null;
            // The inner dictionary for a controller is created on first use and reused by later
            // calls.
            if (!_typeCustomActions.TryGetValue(controllerName, out ctype_actions))
            {
                ctype_actions = new Dictionary<string, GetNewValueDelegate>();
                _typeCustomActions.Add(controllerName, ctype_actions);
            }
            // Unlike AddAction, a repeated block name for the same controller makes Dictionary.Add
            // throw ArgumentException.
            ctype_actions.Add(blockName.ToLower(), cd);
        }

        /// <summary>
        /// Runs once before the type is first used, so the universal actions exist before any
        /// instance is built; the InitCustomExample call comes after them.
        /// </summary>
        static TaskFormSubmitedData()
        {
            // универсальные
            AddAction(TaskSubmitEnums.name, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => t.Name);
            AddAction(TaskSubmitEnums.description, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => t.Description);
            // Date blocks share one pattern: with no identity the stored value is formatted as is,
            // otherwise it is first converted to the identity's TimeZoneId.
            AddAction(TaskSubmitEnums.deadline, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => FormatHelper.ToDateString((submitIdentity == null ? t.Deadline : FormatHelper.ConvertToTimeZone(t.Deadline, submitIdentity.TimeZoneId))));
            // Status is sent as a flat object of its flags; ActionByCoExecutors is always the
            // string "False" here, and Image24 gets the img/statuses/ prefix, so a stored
            // "new.png" becomes "img/statuses/new.png".
            AddAction(TaskSubmitEnums.statusid, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => {
                return new
                {
                    t.Status.Id,
                    t.Status.Name,
                    t.Status.IsFinal,
                    t.Status.IsFixed,
                    t.Status.IsInitial,
                    ActionByCoExecutors = "False",
                    t.Status.IsConcurrence,
                    t.Status.IsDeadlineAccountingPaused,
                    t.Status.IsExternal,
                    Image24 = "img/statuses/" + t.Status.Image24
                };
            });
            AddAction(TaskSubmitEnums.priorityid, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => new IdName() { Id = t.Priority.Id, Name = t.Priority.Name });
            // A task without a creator yields null; otherwise the creator id is sent as a string
            // together with the creator's company name.
            AddAction(TaskSubmitEnums.creatorid, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => t.Creator == null ? null : new { Id = t.Creator.Id.ToString(), t.Creator.Name, Company = t.Creator.Company.Name });
            AddAction(TaskSubmitEnums.closed, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => FormatHelper.ToDateString((submitIdentity == null ? t.Closed : FormatHelper.ConvertToTimeZone(t.Closed, submitIdentity.TimeZoneId))));
            AddAction(TaskSubmitEnums.reactiondate, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => FormatHelper.ToDateString((submitIdentity == null ? t.ReactionDate : FormatHelper.ConvertToTimeZone(t.ReactionDate, submitIdentity.TimeZoneId))));
            AddAction(TaskSubmitEnums.reactiondatefact, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => FormatHelper.ToDateString((submitIdentity == null ? t.ReactionDateFact : FormatHelper.ConvertToTimeZone(t.ReactionDateFact, submitIdentity.TimeZoneId))));
            AddAction(TaskSubmitEnums.resolutiondatefact, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => FormatHelper.ToDateString((submitIdentity == null ? t.ResolutionDateFact : FormatHelper.ConvertToTimeZone(t.ResolutionDateFact, submitIdentity.TimeZoneId))));
            AddAction(TaskSubmitEnums.evaluationid, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => t.EvaluationId);
            // Sent as bool.TrueString or bool.FalseString, that is "True" or "False", not as a
            // JSON boolean.
            AddAction(TaskSubmitEnums.massincidents, (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Models.Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) => t.MassIncidents ? bool.TrueString : bool.FalseString);
            TaskFormSubmitedDataExample.InitCustomExample();
        }

        /// <summary>
        /// Возвращает значение при инициализации, свойство класса
        /// </summary>
        public object this[string key] { get=>Data[key]; set=>Data[key] = value; }
        /// <summary>
        /// Идентификатор редактора заявки
        /// </summary>
        public int? EditorId { get; private set; }

        /// <summary>
        /// Редактор заявки
        /// </summary>
        public string EditorName { get; private set; }

        /// <summary>
        /// Дата и время изменения заявки
        /// </summary>
        public DateTime? Changed { get; private set; }

        /// <summary>
        /// Версия заявки
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Коллекция данных, значение которых необходимо получить при инициализации
        /// </summary>
        public Dictionary<string, object> Data { get; private set; } = new Dictionary<string, object>();

        /// <summary>
        /// Инициализация после редактирования заявки
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="identity">Идентификатор пользователя</param>
        public TaskFormSubmitedData(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity, HashSet<string> taskBlockChanged)
        {           
            // Used after an edit: the caller passes the changed block names, and Init reads
            // history rows from the task's current version onward.
            Init(dc, dc.Tasks.FirstOrDefault(p => p.Id == taskId), identity, taskBlockChanged);
        }

        /// <summary>
        /// Инициализация после открытия задачи (на момент нового открытия)
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="taskId">Идентификатор заявки с версий, от которой необходим анализ</param>
        /// <param name="identity">Идентификатор пользователя</param>
        /// <param name="formVersion">Версия заявки, с которой необходимо проанализировать существующие изменения</param>
        public TaskFormSubmitedData(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity, int formVersion)
        {
            // Used when a form is reopened: no block set is passed, so Init collects block names
            // from every history row newer than formVersion.
            Init(dc, dc.Tasks.FirstOrDefault(p => p.Id == taskId), identity, null, formVersion);
        }

        /// <summary>
        /// The task must be non-null, since its properties are read directly. Block names come from
        /// taskBlockChanged when given, otherwise from the selected history rows; each name is
        /// resolved once and its value stored in Data.
        /// </summary>
        private void Init(AlraNixDataContext dc, Models.Task task, IAlraNixIdentity identity, HashSet<string> taskBlockChanged, int? formVersion = null)
        {
            EditorId = task.EditorId;
            // When no editor is loaded, the name falls back to "AlraNix".
            EditorName = task.Editor?.Name ?? "AlraNix";
            Changed = task.Changed;
            Version = task.Version;
            // With formVersion 5 only rows of version 6 and up are kept; without it, rows of the
            // task's current version and later. The same list is handed to every action.
            IQueryable<TaskHistory> q = dc.TaskHistories.Where(p => p.TaskId == task.Id);
            // определяем список ключей, которые необходимо передать в sendForm
            if (formVersion != null)
                q = q.Where(p => p.Version > formVersion);
            else
                q = q.Where(p => p.Version >= task.Version);
            // Sorted by change time so actions that walk ths see the history in the order it
            // happened.
            List<TaskHistory> ths = q.OrderBy(p => p.Changed).ToList();
            // формируем коллекции с ключами, которые необходимо заполнить
            if (taskBlockChanged == null)
            {
                // A set, so a block named in several history rows is resolved only once.
                taskBlockChanged = new HashSet<string>();
                // заполнение taskBlockChanged с dc.TaskHistories по условию version
                foreach (TaskHistory th in ths)
                {
                    if (!string.IsNullOrEmpty(th.BlocksChanged))
                    {
                        // BlocksChanged is a comma-separated list; the whole string is trimmed and
                        // lowercased before splitting, so "Name,Field12" gives "name" and
                        // "field12", matching the lowercased registry keys. A set passed by the
                        // caller is used as given, so its names must already be lowercase to
                        // match.
                        string[] bnames = th.BlocksChanged.Trim().ToLower().Split(',');
                        for (int i = 0; i < bnames.Length; i++)                        
                            taskBlockChanged.Add(bnames[i]);
                    }
                }
            }
            List<int> taskTypeFields = new List<int>();
            Dictionary<string, GetNewValueDelegate> ctype_actions = null;
            string controllerName = task.TaskType.ControllerName;
            // Without a controller name, or with none registered for it, ctype_actions stays null
            // and only universal actions apply.
            if (!string.IsNullOrEmpty(controllerName))
                _typeCustomActions.TryGetValue(controllerName, out ctype_actions);                
            // заполнение data по _actions по системным полям и _typeCustomActions
            foreach (String bname in taskBlockChanged)
            {
                // Custom fields arrive as "field" plus the field id; their values are read later
                // in one batch rather than by a delegate.
                if (bname.StartsWith("field"))
                {
                    // "field12" gives 12; a name that starts with field but has no number after it
                    // is skipped and reaches no action either.
                    if (int.TryParse(bname.Replace("field", ""), out int fid))
                    {
                        taskTypeFields.Add(fid);
                    }
                }
                else
                if (_actions.TryGetValue(bname, out GetNewValueDelegate cb))
                {
                    // The instance itself is passed so the delegate can read or add entries in
                    // Data.
                    this[bname] = cb(dc, this, task, ths, identity);
                }
                else
                if (ctype_actions != null && ctype_actions.TryGetValue(bname, out cb))
                {
                    // Reached only when no universal action has this name.
                    this[bname] = cb(dc, this, task, ths, identity);
                }
            }
            // заполнение data пользовательскими полями заявки
            var taskTypeComboboxes = dc.TaskTypeComboBoxes.Where(p => taskTypeFields.Contains(p.TaskTypeFieldId)).Select(p => new
            {
                p.Id,
                Idstr = p.Id.ToString(),
                p.TaskTypeFieldId,
                p.NameXml,
                p.ParentId,
                p.Path,
                p.SortOrder
            }).OrderBy(p => p.SortOrder).ToList();
            // Comboboxes for all collected fields were loaded once above, sorted by SortOrder, so
            // every list built below keeps that order.
            foreach (TaskTypeField ttf in dc.TaskTypeFields.Where(p => taskTypeFields.Contains(p.Id)))
            {
                object v = null;
                switch (ttf.FieldType)
                {
                    case FieldType.Select:
                        // The attribute holds the chosen combobox id as a string, matched against
                        // Idstr; no match leaves ttc null.
                        string comboId = task.GetAttribute(ttf.Id, ttf);
                        var ttc = taskTypeComboboxes.FirstOrDefault(p => p.Idstr == comboId);
                        // Tree selects are sent as one list per level from the root down, each
                        // holding that level's siblings with the chosen one marked. Plain selects
                        // send the localized name instead, or "Error, not found: " plus the id
                        // when no combobox matches.
                        if (ttf.IsSelectTree)
                        {
                            List<List<object>> treeData = new List<List<object>>();
                            // Path lists the ids from the root to the chosen item separated by
                            // '|', with empty parts dropped; an unmatched comboId gives an empty
                            // path. Each part must parse as an int.
                            IEnumerable<string> path = ttc?.Path.Split('|').Where(x => !string.IsNullOrEmpty(x)).Select(s => s.Trim()) ?? new List<string>();
                            // Starts null to take the root level, then moves to each chosen id in
                            // turn.
                            int? parentId = null;
                            bool ispath = false;
                            foreach (string cpath in path)
                            {
                                int cpathid = int.Parse(cpath);
                                List<object> ttclist = new List<object>();
                                foreach (var ttcp in taskTypeComboboxes.Where(p => p.TaskTypeFieldId == ttf.Id && p.ParentId == parentId))
                                {
                                    // isChildren is true when no combobox names this item as
                                    // parent, that is, when it is a leaf; ispath then records
                                    // whether the chosen item of the latest level is a leaf.
                                    bool isChildren = !taskTypeComboboxes.Any(p => p.ParentId == ttcp.Id);
                                    bool isSelected = ttcp.Idstr == cpath;
                                    ttclist.Add(new { Id = ttcp.Idstr, Text = ttcp.NameXml.GetCurrentLanguageText(), Selected = isSelected, IsChildren = isChildren });
                                    if (isSelected)
                                        ispath = isChildren;
                                }
                                parentId = cpathid;
                                treeData.Add(ttclist);
                            }
                            // If the last chosen item has children, or nothing was chosen, one
                            // more level of parentId's children is added, none selected. Example:
                            // path "|3|7|" gives the root level with 3 selected and the level
                            // under 3 with 7 selected; if 7 has children, a third list of them
                            // follows. An empty path sends only the root level.
                            if (!ispath)
                                treeData.Add(new List<object>(taskTypeComboboxes.Where(p => p.TaskTypeFieldId == ttf.Id && p.ParentId == parentId).Select(s => new { Id = s.Idstr, Text = s.NameXml.GetCurrentLanguageText(), Selected = false, IsChildren = !taskTypeComboboxes.Any(p => p.ParentId == s.Id) })));
                            v = new { Id = comboId, Value = treeData };
                        }
                        else                        
                            v = new { Id = comboId, Value = ttc?.NameXml.GetCurrentLanguageText() ?? "Error, not found: " + comboId };                        
                        break;
                    case FieldType.Bool:
                        // Bool attributes are lowercased, so "True" is sent as "true".
                        v = task.GetAttribute(ttf.Id, ttf).ToLower();
                        break;
                    case FieldType.Date:
                        // Dates are shifted into the user's time zone when an identity is given;
                        // otherwise the stored value is formatted as is.
                        v = task.GetAttribute(ttf.Id, ttf, identity?.TimeZoneId);
                        break;
                    default:
                        // Other field types send the attribute as returned, with no time zone.
                        v = task.GetAttribute(ttf.Id, ttf);
                        break;
                }
                // Stored under "field" plus the id, the same name the block arrived as.
                this["field" + ttf.Id.ToString()] = v;
            }
        }
    }
}
