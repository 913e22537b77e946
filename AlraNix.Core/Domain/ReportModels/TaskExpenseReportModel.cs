/*
 * Wraps one expense entry and the task it belongs to as a read-only report row, storing the six
 * constructor arguments and computing nothing until a property is read. Most getters pass a stored
 * value straight through, while others follow related objects such as Creator, Status, Priority
 * and Service with no null check, so a missing one throws at read time. Categories and the three
 * history-based fact times each open their own data context on every read. The excel flag changes
 * only Name, and GetAttribute and GetUserAttribute look up custom field values by numeric id.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using System.Xml.Linq;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Helpers;
using System.ComponentModel;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using System.Xml;
using AlraNix.Helpers;
using AlraNix.Common;
using System.Net.Http;

namespace AlraNix.Domain.ReportModels
{
        /// <summary>
        /// One report row per time-expense entry, joined with its task; expense fields read from
        /// the TaskExpense, task fields from the Task, and date fields are converted to the
        /// viewer's time zone on every read.
        /// </summary>
        public class TaskExpenseReportModel
        {
                /// <summary>
                /// The task that every property from Id onward reads; it is set once in the
                /// constructor and never reassigned.
                /// </summary>
                private Task _taskSource;
                /// <summary>
                /// The expense entry, read only by the seven properties from TaskExpenseId to
                /// ExpensesComment.
                /// </summary>
                private TaskExpense _taskExpenseSource;
                /// <summary>
                /// Read only by Name when the excel flag is set, so it can be null for on-screen
                /// rows without failing.
                /// </summary>
                private User _user;
                /// <summary>
                /// Supplies TimeZoneId to every converted date getter; a null identity fails on the
                /// first date read.
                /// </summary>
                private IAlraNixIdentity _identity;
                /// <summary>
                /// Chosen per row at construction; only Name changes with it.
                /// </summary>
                private bool _excel;
                private XElement _taskCategories;

                public int TaskExpenseId
                {
                        get
                        {
                                return _taskExpenseSource.Id;
                        }
                }

                public User Executor
                {
                        get
                        {
                                // Returns the expense's user object, which can be null, unlike
                                // ExecutorName, which dereferences it.
                                return _taskExpenseSource.User;
                        }
                }

                public string ExecutorName
                {
                        get
                        {
                                // Throws when the expense has no user, where Executor would simply
                                // return null.
                                return _taskExpenseSource.User.Name;
                        }
                }

                public int Minutes
                {
                        get
                        {
                                // Raw minutes as stored on the expense; unlike HoursMinutes, no
                                // formatting is applied.
                                return _taskExpenseSource.Minutes;
                        }
                }


                public decimal Rate
                {
                        get
                        {
                                // Returned exactly as stored on the expense entry.
                                return _taskExpenseSource.Rate;
                        }
                }

                public DateTime ExpensesDate
                {
                        get
                        {
                                // Unlike the task's dates, the expense date is returned as stored,
                                // with no time-zone conversion.
                                return _taskExpenseSource.Date;
                        }
                }

                public string ExpensesComment
                {
                        get
                        {
                                return _taskExpenseSource.Comments;
                        }
                }

                public int Id
                {
                        get
                        {
                                // This is the task's id, not the expense's, so several expense
                                // rows for one task share it; Categories queries by this value.
                                return _taskSource.Id;
                        }
                }

                public string Executors
                {
                        get
                        {
                                // The stored executors string, with no lookup or formatting.
                                return _taskSource.Executors;
                        }
                }

                public int PriorityId
                {
                        get
                        {
                                return _taskSource.PriorityId;
                        }
                }

                public int StatusId
                {
                        get
                        {
                                return _taskSource.StatusId;
                        }
                }

                public int ServiceId
                {
                        get
                        {
                                return _taskSource.ServiceId;
                        }
                }

                public string ServiceCode
                {
                        get
                        {
                                // Reads Service with no null check, so a task without a loaded
                                // service throws here and in ServiceName.
                                return _taskSource.Service.Code;
                        }
                }

                public int? ParentId
                {
                        get
                        {
                                return _taskSource.ParentId;
                        }
                }

                public string Path
                {
                        get
                        {
                                // The task's stored path string, returned unchanged.
                                return _taskSource.Path;
                        }
                }

                public string Name
                {
                        get
                        {
                                // In Excel export the name carries a link built from the user's
                                // service desk path with any trailing '/' removed, e.g. ".../sd/"
                                // and task 42 give ".../sd/redirect.htm?page=task/view/42 Name";
                                // on screen it is the plain task name.
                                return _excel ? string.Format("{0}/redirect.htm?page=task/view/{1} {2}", _user.GetServiceDeskPath().TrimEnd('/'), _taskSource.Id, _taskSource.Name) : _taskSource.Name;
                        }
                }

                public string Description
                {
                        get
                        {
                                // The stored description, returned without HTML or length
                                // handling.
                                return _taskSource.Description;
                        }
                }

                public DateTime? Deadline
                {
                        get
                        {
                                // Each date getter converts on every read, so repeated reads
                                // repeat the conversion and the stored task value stays unchanged.
                                return _taskSource.Deadline.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public DateTime? ReactionDate
                {
                        get
                        {
                                return _taskSource.ReactionDate.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public DateTime Created
                {
                        get
                        {
                                // Created is not nullable, so the converted value is always a
                                // date, unlike the other converted getters.
                                return _taskSource.Created.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public DateTime? Changed
                {
                        get
                        {
                                return _taskSource.Changed.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public DateTime? Closed
                {
                        get
                        {
                                return _taskSource.Closed.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public DateTime? LastStatusChangedDate
                {
                        get
                        {
                                return _taskSource.LastStatusChangedDate.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public int CreatorId
                {
                        get
                        {
                                // Creator's id straight from the task; the name, e-mail,
                                // department and data getters go through the Creator object
                                // instead.
                                return _taskSource.CreatorId;
                        }
                }

                public XElement CreatorData
                {
                        get
                        {
                                // Returns null when the creator has no user data, which makes
                                // GetUserAttribute return an empty string.
                                return _taskSource.Creator.UserData != null ? _taskSource.Creator.UserData.Data : null;
                        }
                }

                public string CreatorDepartment
                {
                        get
                        {
                                // Goes through the creator's Company, so a creator without a
                                // company throws here.
                                return _taskSource.Creator.Company.FullName;
                        }
                }

                public int? EditorId
                {
                        get
                        {
                                // Raw editor id; EditorName uses it to choose between the editor's
                                // name and the fixed "AlraNix".
                                return _taskSource.EditorId;
                        }
                }

                public string CacheExecutors
                {
                        get
                        {
                                // Returns the same Executors value as the Executors property.
                                return _taskSource.Executors;
                        }
                }

                public string ExecutorCompany
                {
                        get
                        {
                                // Always an empty string; no company lookup is done for the
                                // executor.
                                return string.Empty;
                        }
                }

                public string Coordinators
                {
                        get
                        {
                                // Stored coordinators string, returned as is.
                                return _taskSource.Coordinators;
                        }
                }

                public string Participants
                {
                        get { return _taskSource.Participants; }
                }

                public string Files
                {
                        get
                        {
                                // The stored Files string is first split into file names and then
                                // turned into link markup.
                                var files = Task.GetFileNames(_taskSource.Files);
                                return Task.GetFileLinks(files, true);
                        }
                }

                /// <summary>
                /// Opens a new data context on every read, so each row rendered with categories
                /// costs one database call; the taskCategories element passed to the constructor is
                /// not used here.
                /// </summary>
                public string Categories
                {
                        get
                        {
                                // Stays empty when the function returns null or the empty "<r/>"
                                // result.
                                var categories = string.Empty;

                                // The context is disposed as soon as the block ends, before the
                                // joined string is returned.
                                using (var dc = new AlraNixDataContext())
                                {
                                        // The categories come back as an XML string from a
                                        // database function keyed by the task id.
                                        var categoriesXml = dc.uf_GetTaskCategories(this.Id);

                                        // An empty result comes back as "<r/>" and is treated the
                                        // same as null, giving an empty string instead of parsing
                                        // the XML.
                                        if (categoriesXml == null || categoriesXml == "<r/>")
                                                categories = "";
                                        else
                                        {
                                                // Parses the XML string into an element before
                                                // reading category names from it.
                                                var element = categoriesXml.ToXElement();
                                                // Category names are joined in alphabetical order,
                                                // e.g. "Hardware, Network".
                                                categories = string.Join(", ", element?.GetTaskCategories()
                                                        .OrderBy(x => x.Name)
                                                        .Select(e => e.Name));
                                        }
                                }

                                // Recomputed on each read; caching would need a separate field.
                                return categories;
                        }
                }

                public string HoursMinutes
                {
                        get
                        {
                                // Formats the task's nullable hour total through
                                // HoursToHoursMinutes; the raw number stays available from Hours.
                                return _taskSource.Hours.HoursToHoursMinutes();
                        }
                }

                public decimal? Hours
                {
                        get
                        {
                                // Unformatted decimal hours, next to the formatted HoursMinutes
                                // string.
                                return _taskSource.Hours;
                        }
                }

                public decimal? Price
                {
                        get
                        {
                                // The stored price, nullable, returned unchanged.
                                return _taskSource.Price;
                        }
                }


                public bool? ReactionOverdue
                {
                        get
                        {
                                // These nullable flags are passed through unchanged, so null stays
                                // distinct from false.
                                return _taskSource.ReactionOverdue;
                        }
                }

                public bool? ResolutionOverdue
                {
                        get
                        {
                                return _taskSource.ResolutionOverdue;
                        }
                }

                public bool? Escalated
                {
                        get
                        {
                                return _taskSource.Escalated;
                        }
                }

                public string Assets
                {
                        get { return _taskSource.Assets; }
                }

                public bool HasAttachment
                {
                        get
                        {
                                // True for any non-empty Files string, even when every listed file
                                // is deleted; AttachmentIcon checks for attachments that are not
                                // deleted.
                                return !string.IsNullOrEmpty(_taskSource.Files);
                        }
                }

                public string AttachmentIcon
                {
                        get
                        {
                                // Passes the raw Files string and false to the helper and returns
                                // its string result.
                                return Task.HasNotDeletedAttachments(_taskSource.Files, false);
                        }
                }

                public bool HasChildren
                {
                        get
                        {
                                // Reading this loads or queries the task's child tasks.
                                return _taskSource.Tasks.Any();
                        }
                }

                public bool NoExecutors
                {
                        get
                        {
                                // Treats null and an empty executors string the same way, as
                                // having no executors.
                                return string.IsNullOrEmpty(_taskSource.Executors);
                        }
                }

                public string PriorityName
                {
                        get
                        {
                                // Reads Priority with no null check; PriorityIcon does the same.
                                return _taskSource.Priority.Name;
                        }
                }

                public string StatusName
                {
                        get
                        {
                                return _taskSource.Status.Name;
                        }
                }

                public bool StatusIsFinal
                {
                        get
                        {
                                // Reads Status with no null check, like StatusName and StatusIcon.
                                return _taskSource.Status.IsFinal;
                        }
                }

                public string StatusIcon
                {
                        get
                        {
                                // The file name of the status's 16-pixel image, as stored.
                                return _taskSource.Status.Image16;
                        }
                }

                public string PriorityIcon
                {
                        get
                        {
                                return _taskSource.Priority.Image16;
                        }
                }

                public string ServiceName
                {
                        get { return _taskSource.Service.Name; }
                }

                public string TypeName
                {
                        get
                        {
                                // An empty string, not null, when the task has no type, keeping
                                // text columns uniform.
                                return _taskSource.TaskType != null ? _taskSource.TaskType.Name : "";
                        }
                }

                public string TypeIcon
                {
                        get
                        {
                                // Tasks without a type get the fixed icon "withouttype.gif".
                                return _taskSource.TaskType != null ? _taskSource.TaskType.Image16 : "withouttype.gif";
                        }
                }

                public string CreatorName
                {
                        get
                        {
                                // Reads Creator with no null check; CreatorEmail does the same.
                                return _taskSource.Creator.Name;
                        }
                }

                public string CreatorEmail
                {
                        get
                        {
                                return _taskSource.Creator.Email;
                        }
                }

                public string EditorName
                {
                        get
                        {
                                // An EditorId of zero or less, or null, shows the fixed name
                                // "AlraNix" instead of reading Editor.
                                return _taskSource.EditorId > 0 ? _taskSource.Editor.Name : "AlraNix";
                        }
                }


                public string Lifetime
                {
                        get
                        {
                                // Always an empty string.
                                return String.Empty;
                        }
                }

                public XElement Data
                {
                        get
                        {
                                // The task's XML data, which is the fallback source for
                                // GetAttribute.
                                return _taskSource.Data;
                        }
                }

                public string EvaluationName
                {
                        get
                        {
                                // Tests EvaluationId rather than the Evaluation object; with no id
                                // set it returns an empty string without touching Evaluation.
                                return _taskSource.EvaluationId != null ? _taskSource.Evaluation.Name : "";
                        }
                }

                public int? CompletionStatus
                {
                        get
                        {
                                // Nullable completion status, returned as stored.
                                return _taskSource.CompletionStatus;
                        }
                }

                public DateTime? ReactionDateFact
                {
                        get
                        {
                                // Converted like the other task dates on each read.
                                return _taskSource.ReactionDateFact.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public DateTime? ResolutionDateFact
                {
                        get
                        {
                                return _taskSource.ResolutionDateFact.ConvertToTimeZone(_identity.TimeZoneId);
                        }
                }

                public string ResolutionTimePlan
                {
                        get
                        {
                                // ResolutionTime is held in minutes and formatted through
                                // MinutesToHoursMinutes; ReactionTimePlan does the same for
                                // ReactionTime.
                                return _taskSource.ResolutionTime.MinutesToHoursMinutes();
                        }
                }

                public string ReactionTimePlan
                {
                        get
                        {
                                return _taskSource.ReactionTime.MinutesToHoursMinutes();
                        }
                }

                public string ReactionTimeFact
                {
                        get
                        {
                                // Formats the stored ReactionTimeFact field, whereas
                                // ClientReactionTimeFact computes its value from the task's
                                // history.
                                return _taskSource.ReactionTimeFact.MinutesToHoursMinutes();
                        }
                }

                public string ExecutorGroup
                {
                        get
                        {
                                // An empty string when the task has no executor group.
                                return _taskSource.ExecutorGroup != null ? _taskSource.ExecutorGroup.Name : "";
                        }
                }

                /// <summary>
                /// Each of the three fact-time properties opens its own data context; they differ
                /// only in the mode number passed: 2 for client reaction, 1 for clear resolution, 0
                /// for full resolution.
                /// </summary>
                public string ClientReactionTimeFact
                {
                        get
                        {
                                // Stays empty only if the helper call never assigns a value.
                                var time = string.Empty;

                                // The context lives only for this single helper call; mode 2 is
                                // passed.
                                using (var dc = new AlraNixDataContext())
                                        time = TaskTimeHelper.GetResultTimeByTaskHistories(dc, _taskSource, 2).MinutesToHoursMinutes();

                                return time;
                        }
                }

                public string ClearResolutionTimeFact
                {
                        get
                        {
                                var time = string.Empty;

                                // Same pattern as ClientReactionTimeFact, with mode 1.
                                using (var dc = new AlraNixDataContext())
                                        time = TaskTimeHelper.GetResultTimeByTaskHistories(dc, _taskSource, 1).MinutesToHoursMinutes();

                                return time;
                        }
                }

                public string ResolutionTimeFact
                {
                        get
                        {
                                var time = string.Empty;

                                // Same pattern again, with mode 0.
                                using (var dc = new AlraNixDataContext())
                                        time = TaskTimeHelper.GetResultTimeByTaskHistories(dc, _taskSource, 0).MinutesToHoursMinutes();

                                return time;
                        }
                }

                /// <summary>
                /// Arguments are stored as given with no null checks; a null task, expense or
                /// identity fails later, on the first property that touches it.
                /// </summary>
                public TaskExpenseReportModel(TaskExpense taskExpense, Task task, IAlraNixIdentity Identity, bool excel, XElement taskCategories, User user)
                {
                        _taskSource = task;
                        _taskExpenseSource = taskExpense;
                        _identity = Identity;
                        _excel = excel;
                        _taskCategories = taskCategories;
                        // The user may be null when excel is false, because only Name reads it,
                        // and only in Excel mode.
                        _user = user;
                }

                /// <summary>
                /// Looks first in AdditionalFiles, a comma-separated list of "fieldId|name" pairs,
                /// e.g. "5|a.pdf,7|b.doc" gives "b.doc" for id 7; if no pair matches, falls back to
                /// the element with that id attribute in the task's Data XML.
                /// </summary>
                public string GetAttribute(int id)
                {
                        // AdditionalFiles is checked first, so a matching file entry wins over any
                        // element with the same id in Data.
                        if (!string.IsNullOrEmpty(_taskSource.AdditionalFiles))
                        {
                                // Entries that do not split into exactly two parts, such as
                                // "a.pdf" or "5|x|y", are dropped, but a non-numeric first part
                                // such as "x|a.pdf" makes int.Parse throw.
                                var additional = _taskSource.AdditionalFiles.Split(',')
                                .Select(x => x.Split('|'))
                                .Where(x => x.Length == 2)
                                .Select(x => new { FieldId = int.Parse(x[0]), Name = x[1] })
                                .FirstOrDefault(f => f.FieldId == id);

                                // With duplicate ids, the first pair in list order is returned.
                                if (additional != null)
                                        return additional.Name;
                        }

                        // Reads Data through the property, which returns the task's XML.
                        if (Data == null)
                                return string.Empty;

                        // Ids are compared as invariant-culture strings; an element in Data without
                        // an "id" attribute is skipped.
                        var element = Data.DescendantNodes().Select(n => new
                        {
                                n,
                                xElement = n as XElement,
                        }).Where(a => a.xElement != null &&
                            a.n.NodeType == XmlNodeType.Element &&
                            (string)a.xElement.Attribute("id") == id.ToString(CultureInfo.InvariantCulture))
                                .Select(a => a.n).FirstOrDefault() as XElement;

                        // No element carries this id, so an empty string is returned, just as it
                        // is for missing Data.
                        if (element == null)
                                return string.Empty;

                        // Returns the text of the first matching element, or an empty string when
                        // nothing matches.
                        return element.Value;
                }

                /// <summary>
                /// Same lookup as the Data fallback in GetAttribute, but over the creator's user
                /// data, skipping elements without an "id" attribute in the same way.
                /// </summary>
                public string GetUserAttribute(int id)
                {
                        // Goes through CreatorData, which dereferences Creator, so a task without
                        // a creator throws here.
                        if (CreatorData == null)
                                return string.Empty;

                        // DescendantNodes walks nested elements at any depth, and the first match
                        // in document order is taken.
                        var element = CreatorData.DescendantNodes().Select(n => new
                        {
                                n,
                                xElement = n as XElement
                        }).Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element && (string)a.xElement.Attribute("id") == id.ToString(CultureInfo.InvariantCulture)).Select(a => a.n).FirstOrDefault() as XElement;

                        if (element == null)
                                return string.Empty;

                        // XElement.Value joins the text of the element and all its descendants, so
                        // a nested element gives its combined text.
                        return element.Value;
                }
        }
}
