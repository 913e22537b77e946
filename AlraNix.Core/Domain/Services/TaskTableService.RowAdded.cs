/*
 * Fills in one task row of a table being built for the web grid or for an Excel export, after the
 * basic cells have been created. The cells are expected to already hold ElvetixTableColumnData
 * objects, which are cast and have their Value or Css changed: links and icons for the web, plain
 * text when excel is true. In tree mode a task with children first loads its descendants, adds a
 * row for each and calls RowAdded on each row. Only then are the parent's own cells finished.
 * Hours and price are worked out again from expense records when active filters narrow them, and
 * GenerateExtendedFields always runs last.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using AlraNix.Common.Enums;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Fills the cells of dr from rawEntity, which must be a TaskDetails. Columns are looked up
        /// by name on dr.Table, which is also the table that child rows are added to. tableState
        /// supplies the column definitions and the controller name for links, and filter decides
        /// how hours and price are worked out.
        /// </summary>
        private void RowAdded(AlraNixDataContext dc, object rawEntity, Filter<Task> filter, int[] viewableIds, TableState tableState, int serviceId, bool excel, bool tree, string userTimeZoneId, AlraNix.Security.IAlraNixIdentity identity, User user, ref DataRow dr)
        {
            var entity = (TaskDetails)rawEntity;
            var dt = dr.Table;
            var columns = tableState.VisibleColumns;
            var systemColumns = tableState.SystemColumns;
            // The raw JSON payload is only useful to the web grid, so Excel output leaves this
            // cell as it is.
            if (dt.Columns.Contains("JsonData") && !excel)
            {
                dr["JsonData"] = new ElvetixTableColumnData { Value = entity.JsonData };
            }

            // Reads a cell back as its ElvetixTableColumnData so that later steps can change Value
            // or Css on it. The cell must already hold that type, or the cast throws.
            Func<object, ElvetixTableColumnData> GenerateEntity = (o) => (ElvetixTableColumnData)o;
            if (dt.Columns.Contains("RowClass"))
            {
                dr["RowClass"] = new ElvetixTableColumnData { Value = entity.RowClass };
            }
            // Tree expansion runs only when the caller asks for a tree and the task reports
            // children. Each descendant row is added to the table before the parent's remaining
            // cells are filled.
            if (entity.HasChildren && tree)
            {
                // Property metadata is taken from the parent's runtime type and reused for every
                // child, which works because each child is also cast to TaskDetails.
                var properties = entity.GetType().GetProperties();
                // Selects all tasks under this root except the root itself (ParentId is not null),
                // ordered by Path, so that descendants come out in hierarchy order rather than by
                // id.
                var childTask = ConvertQueryToResultAsync(dc, dc.Tasks.Where(t => t.RootId == entity.Id && t.ParentId != null).OrderBy(x => x.Path), tableState, taskTableData: null, serviceId: serviceId, identity: identity,
                    userTimeZoneId: userTimeZoneId, excel: excel, tree: true);
                // Blocks until the async query finishes, because this method is synchronous and
                // passes rows by ref. A failure in the query comes out of Wait as an
                // AggregateException.
                childTask.Wait();
                foreach (var child in childTask.Result)
                {
                    var childEntity = (TaskDetails)child;
                    var childDr = dt.NewRow();
                    // FormatRow returns one format template per column key. Cells are then filled
                    // by position, so the key order must match the column order of dt.
                    var formattedRow = FormatRow(childEntity, tableState, viewableIds, excel, true);
                    var i = 0;
                    foreach (string key in formattedRow.Keys)
                    {
                        var format = formattedRow[key];
                        // A key may belong to a visible column or to a system column. A key found
                        // in neither still gets a cell but never gets the HTML clean-up.
                        var column = columns.FirstOrDefault(p => p.Id == key) ?? systemColumns.FirstOrDefault(p => p.Id == key);
                        var formatted = LINQHelper.ParseFormat(format, childEntity, properties);
                        // Columns flagged IsReplaceHtml have line breaks handled by ReplaceBr and
                        // non-breaking space entities removed, for the web grid only.
                        if (column != null && column.IsReplaceHtml && !excel)
                        {
                            formatted = formatted.ReplaceBr().Replace("&nbsp;", "");
                        }
                        childDr[i] = new ElvetixTableColumnData { Value = formatted };

                        i++;
                    }

                    if (dt.Columns.Contains("RowClass"))
                    {
                        childDr["RowClass"] = new ElvetixTableColumnData { Value = childEntity.RowClass };
                    }

                    // Person and group columns become HTML links only for the web grid. This block
                    // mirrors the one that formats the parent row further down.
                    if ((dt.Columns.Contains("EditorName") || dt.Columns.Contains("Executors") || dt.Columns.Contains("CreatorName") || (dt.Columns.Contains("ExecutorGroup") && childEntity.ExecutorGroupId != 0)) && !excel)
                    {
                        // The check goes through dr.Table, but that is the same table as
                        // childDr.Table because childDr came from dt.NewRow().
                        if (dr.Table.Columns.Contains("Executors") && !childEntity.NoExecutors)
                        {
                            var dataExecutors = GenerateEntity(childDr["Executors"]);
                            dataExecutors.Value = "";
                            if (childEntity.Executors != null)
                            {
                                // Executors is XML in which every descendant element carries Id
                                // and Name attributes. A missing attribute would throw when it is
                                // read.
                                var qr = childEntity.Executors.ToXElement().Descendants();
                                var selectors = qr.Select(x => new { Id = x.Attribute("Id").Value, Name = x.Attribute("Name").Value });
                                foreach (var sel in selectors)
                                {
                                    if (!String.IsNullOrEmpty(childDr["Executors"].ToString()))
                                        dataExecutors.Value = dataExecutors.Value?.ToString() + ", ";
                                    // Each executor becomes a link whose id is passed through
                                    // EncodeRsa and whose name is HTML-encoded, so that markup in
                                    // a name cannot break the cell.
                                    dataExecutors.Value = dataExecutors.Value?.ToString() + String.Format("<a href=\"user.ivp/viewhash/{0}\" onclick=\"return userDetails('{0}');\">{1}</a>", sel.Id.EncodeRsa(), WebUtility.HtmlEncode(sel.Name));
                                }
                            }
                        }
                        if (dr.Table.Columns.Contains("EditorName"))
                        {
                            var dataEditorName = GenerateEntity(childDr["EditorName"]);
                            dataEditorName.Value = String.Format("<a href=\"user.ivp/viewhash/{0}\" onclick=\"return userDetails('{0}');\">{1}</a>", childEntity.EditorId.ToString().EncodeRsa(), WebUtility.HtmlEncode(childEntity.EditorName));
                        }
                        if (childDr.Table.Columns.Contains("CreatorName"))
                        {
                            var dataCreatorName = GenerateEntity(childDr["CreatorName"]);
                            dataCreatorName.Value = String.Format("<a href=\"user.ivp/viewhash/{0}\" onclick=\"return userDetails('{0}');\">{1}</a>", childEntity.CreatorId.ToString(CultureInfo.InvariantCulture).EncodeRsa(), WebUtility.HtmlEncode(childEntity.CreatorName));
                        }
                        if (childDr.Table.Columns.Contains("ExecutorGroup") && childEntity.ExecutorGroupId != 0)
                        {
                            var dataGroupName = GenerateEntity(childDr["ExecutorGroup"]);
                            dataGroupName.Value = String.Format("<a href=\"executorgroup/view/{0}\" onclick=\"return executorGroupDetails({0});\">{1}</a>", childEntity.ExecutorGroupId, WebUtility.HtmlEncode(childEntity.ExecutorGroup));
                        }
                    }

                    // DataColumnCollection.Contains ignores case, so the check for "lifetime"
                    // finds the column indexed as "Lifetime".
                    if (dr.Table.Columns.Contains("lifetime") && childEntity.LifetimeNotShow)
                    {
                        var dataLifeTime = GenerateEntity(childDr["Lifetime"]);
                        string lifetime;
                        if (!excel)
                        {
                            // The web version wraps the lifetime text in a link to this task's
                            // view page on the current controller. The Excel branch asks for plain
                            // text.
                            lifetime = Task.GetLifetime(dc, user, childEntity.Id,
                                                        "<a class=\"openlink\" href=\"" + tableState.ControllerName + ".ivp/view/" + childEntity.Id + "\">",
                                                        "</a>",
                                                        identity.TimeZoneId);
                        }
                        else
                        {
                            lifetime = Task.GetLifetimeString(dc, user, childEntity.Id, identity.TimeZoneId);
                        }
                        dataLifeTime.Value = lifetime;
                    }

                    if (dt.Columns.Contains("Categories"))
                    {
                        var categoriesAssigned = GenerateEntity(childDr["Categories"]);
                        // Category names come from the ActualCategories XML and are joined with ",
                        // ". Unlike assets, there is no null check before the XML is parsed.
                        categoriesAssigned.Value = String.Join(", ", childEntity.ActualCategories.ToXElement().GetTaskCategories().Select(c => c.Name));
                    }

                    if (dt.Columns.Contains("Assets"))
                    {
                        var assets = GenerateEntity(childDr["Assets"]);
                        assets.Value = "";
                        if (childEntity.ActualAssets != null)
                        {
                            // Excel output strips tags from asset names, while the web grid shows
                            // the names as stored.
                            assets.Value = excel ? String.Join(", ", childEntity.ActualAssets.ToXElement().Descendants().Select(a => a.Attribute("Name").Value.RemoveTags())) : String.Join(", ", childEntity.ActualAssets.ToXElement().Descendants().Select(a => a.Attribute("Name").Value));
                        }
                    }


                    // The child row is appended first and then recursed on with tree forced to
                    // true, so each child gets the same treatment as a top-level row, including
                    // its own descendants.
                    dt.Rows.Add(childDr);
                    RowAdded(dc, childEntity, filter, viewableIds, tableState, serviceId, excel, true, userTimeZoneId, identity, user, ref childDr);
                }
            }

            // The same lifetime logic as for child rows, applied to this row. Both branches pass
            // the identity's time zone, not userTimeZoneId.
            if (dr.Table.Columns.Contains("lifetime") && entity.LifetimeNotShow)
            {
                string lifetime;
                if (!excel)
                {
                    lifetime = Task.GetLifetime(dc, user, entity.Id, "<a class=\"openlink\" href=\"" + tableState.ControllerName + ".ivp/view/" + entity.Id + "\">", "</a>", identity.TimeZoneId);
                }
                else
                {
                    lifetime = Task.GetLifetimeString(dc, user, entity.Id, identity.TimeZoneId);
                }
                dr["Lifetime"] = new ElvetixTableColumnData { Value = lifetime };
            }

            // Status icons are added to the name only for web rows of tasks whose status is not
            // final.
            if (dr.Table.Columns.Contains("Name") && !excel && !entity.StatusIsFinal)
            {
                if (entity.NoExecutors)
                {
                    var nameData = GenerateEntity(dr["Name"]);
                    // The closing </a> is removed and then added back after the icon, so that the
                    // icon sits inside the name link. If both icon blocks apply, the second one
                    // strips and re-closes the link again, so it still ends with a single </a>.
                    nameData.Value = nameData.Value.ToString().Replace("</a>", "");
                    nameData.Value = nameData.Value?.ToString() + String.Format("<img src=\"img/noexecutor.png\" title=\"{0}\" class=\"icon16\" /></a>", ResourceHelper.GeneralResource("Task.ExecutorsNotAssigned"));
                }
                if (entity.ReactionOverdue == true || entity.ResolutionOverdue == true)
                {
                    var nameData = GenerateEntity(dr["Name"]);
                    nameData.Value = nameData.Value.ToString().Replace("</a>", "");
                    // The tooltip joins the texts for the overdues that apply, for example
                    // reaction only, or reaction followed by execution when both are overdue.
                    nameData.Value = nameData.Value?.ToString() + String.Format("<img src=\"img/expired.png\" title=\"{0}\" class=\"icon16\" /></a>",
                        (entity.ReactionOverdue == true ? ResourceHelper.GeneralResource("Task.ExpiredReaction") + " " : "") +
                        (entity.ResolutionOverdue == true ? ResourceHelper.GeneralResource("Task.ExpiredExecution") : ""));
                }
            }

            // An overdue reaction date is marked only once the task's status is final or fixed.
            // The date is wrapped in a titled div and the cell gets the "expired" CSS class.
            if (dr.Table.Columns.Contains("ReactionDate") && !excel && entity.ReactionOverdue == true)
            {
                if (entity.StatusIsFinal || entity.StatusIsFixed)
                {
                    var reactionDateData = GenerateEntity(dr["ReactionDate"]);
                    reactionDateData.Value = $"<div title=\"{ResourceHelper.GeneralResource("Task.ExpiredReaction")}\">{reactionDateData.Value}</div>";
                    reactionDateData.Css = "expired";
                }
            }

            if (dr.Table.Columns.Contains("Deadline") && !excel && entity.ResolutionOverdue == true)
            {
                if (entity.StatusIsFinal || entity.StatusIsFixed)
                {
                    var deadlineData = GenerateEntity(dr["Deadline"]);
                    deadlineData.Value = $"<div title=\"{ResourceHelper.GeneralResource("Task.ExpiredExecution")}\">{deadlineData.Value}</div>";
                    deadlineData.Css = "expired";
                }
            }

            // An empty or null Files value leaves the cell as it was created.
            if (dr.Table.Columns.Contains("Files") && !String.IsNullOrEmpty(entity.Files))
            {
                var files = GenerateEntity(dr["Files"]); files.Value = entity.Files;
            }

            // Same link building as for child rows, for the web grid only. Links for editor and
            // creator are built whenever their columns exist, while the group link needs a
            // non-zero group id.
            if ((dt.Columns.Contains("EditorName") || dr.Table.Columns.Contains("Executors") || dr.Table.Columns.Contains("CreatorName") || (dt.Columns.Contains("ExecutorGroup") && entity.ExecutorGroupId != 0)) && !excel)
            {
                if (!entity.NoExecutors && dr.Table.Columns.Contains("Executors"))
                {
                    var dataExecutors = GenerateEntity(dr["Executors"]);
                    dataExecutors.Value = "";
                    if (entity.Executors != null)
                    {
                        var qr = entity.Executors.ToXElement().Descendants();
                        var selectors = qr.Select(x => new { Id = x.Attribute("Id").Value, Name = x.Attribute("Name").Value });
                        foreach (var sel in selectors)
                        {
                            if (!String.IsNullOrEmpty(dr["Executors"].ToString()))
                                dataExecutors.Value = dataExecutors.Value?.ToString() + ", ";
                            dataExecutors.Value = dataExecutors.Value?.ToString() + String.Format("<a href=\"user.ivp/viewhash/{0}\" onclick=\"return userDetails('{0}');\">{1}</a>", sel.Id.EncodeRsa(), WebUtility.HtmlEncode(sel.Name));
                        }
                    }
                }
                if (dr.Table.Columns.Contains("EditorName"))
                {
                    var dataEditorName = GenerateEntity(dr["EditorName"]);
                    dataEditorName.Value = String.Format("<a href=\"user.ivp/viewhash/{0}\" onclick=\"return userDetails('{0}');\">{1}</a>", entity.EditorId.ToString().EncodeRsa(), WebUtility.HtmlEncode(entity.EditorName));
                }
                if (dr.Table.Columns.Contains("CreatorName"))
                {
                    var dataCreatorName = GenerateEntity(dr["CreatorName"]);
                    dataCreatorName.Value = String.Format("<a href=\"user.ivp/viewhash/{0}\" onclick=\"return userDetails('{0}');\">{1}</a>", entity.CreatorId.ToString(CultureInfo.InvariantCulture).EncodeRsa(), WebUtility.HtmlEncode(entity.CreatorName));
                }
                if (dr.Table.Columns.Contains("ExecutorGroup") && entity.ExecutorGroupId != 0)
                {
                    var dataGroupName = GenerateEntity(dr["ExecutorGroup"]);
                    dataGroupName.Value = String.Format("<a href=\"executorgroup/view/{0}\" onclick=\"return executorGroupDetails({0})\">{1}</a>", entity.ExecutorGroupId, WebUtility.HtmlEncode(entity.ExecutorGroup));
                }
            }

            // For Excel, executors are a plain comma-separated list of names, with no ids or
            // links.
            if (excel && dr.Table.Columns.Contains("Executors") && !entity.NoExecutors)
            {
                var dataExecutors = GenerateEntity(dr["Executors"]);
                dataExecutors.Value = "";
                if (entity.Executors != null)
                {
                    var qr = entity.Executors.ToXElement().Descendants();
                    var names = qr.Select(x => x.Attribute("Name").Value).ToArray();
                    dataExecutors.Value = String.Join(", ", names);
                }
            }

            if (dt.Columns.Contains("Categories"))
            {
                var categories = GenerateEntity(dr["Categories"]);
                categories.Value = String.Join(", ", entity.ActualCategories.ToXElement().GetTaskCategories().Select(c => c.Name));
            }

            if (dt.Columns.Contains("Assets"))
            {
                var assets = GenerateEntity(dr["Assets"]);
                assets.Value = "";
                if (entity.ActualAssets != null)
                {
                    assets.Value = excel ? String.Join(", ", entity.ActualAssets.ToXElement().Descendants().Select(a => a.Attribute("Name").Value.RemoveTags())) : String.Join(", ", entity.ActualAssets.ToXElement().Descendants().Select(a => a.Attribute("Name").Value));
                }
            }

            // Children and Parents cells are filled only when the task carries a TaskTree XML and
            // at least one of those columns exists, and the tree is parsed once for both.
            if (entity.TaskTree != null)
            {
                if (dr.Table.Columns.Contains("Children") || dr.Table.Columns.Contains("Parents"))
                {
                    var taskTree = entity.TaskTree.ToXElement().GetTaskTreeFromXml();
                    if (dr.Table.Columns.Contains("Children"))
                    {
                        var children = GenerateEntity(dr["Children"]);
                        children.Value = "";
                        var childrenStr = "";
                        // The task itself is removed from the list of its tree children. At most
                        // five ids are listed; with seven children the web cell shows five links
                        // followed by " ...".
                        var childList = taskTree.GetChildTasks(entity.Id).Where(x => x.Id != entity.Id);
                        foreach (var child in childList.Take(5))
                        {
                            if (!String.IsNullOrEmpty(childrenStr))
                                childrenStr += ", ";
                            childrenStr += !excel ? $"<a href=\"task/view/{child.Id}\"\">{child.Id}</a>" : child.Id.ToString(CultureInfo.InvariantCulture);
                        }
                        if (!String.IsNullOrEmpty(childrenStr))
                        {
                            if (excel)
                            {
                                children.Value = childrenStr;
                            }
                            else
                            {
                                // On the web the list is wrapped in a showTreeView span carrying
                                // the task id, with data-parentmode False for children and True
                                // for parents. Excel output gets the bare ids. With no ids the
                                // cell stays empty.
                                children.Value = $"<span class=\"showTreeView\" data-parentmode=\"False\" data-taskid=\"{entity.Id}\">{childrenStr}{(childList.Count() > 5 ? " ..." : "")}</span>";
                            }
                        }
                    }
                    if (dr.Table.Columns.Contains("Parents"))
                    {
                        var parents = GenerateEntity(dr["Parents"]);
                        parents.Value = "";
                        var parentsStr = "";
                        // The same as for children, but it walks up the tree; at most five parent
                        // ids are listed.
                        var parentList = taskTree.GetParentTasks(entity.Id).Where(x => x.Id != entity.Id);
                        foreach (var parent in parentList.Take(5))
                        {
                            if (!String.IsNullOrEmpty(parentsStr))
                                parentsStr += ", ";
                            parentsStr += !excel ? $"<a href=\"task/view/{parent.Id}\"\">{parent.Id}</a>" : parent.Id.ToString(CultureInfo.InvariantCulture);
                        }
                        if (!String.IsNullOrEmpty(parentsStr))
                        {
                            if (excel)
                            {
                                parents.Value = parentsStr;
                            }
                            else
                            {
                                parents.Value = $"<span class=\"showTreeView\" data-parentmode=\"True\" data-taskid=\"{entity.Id}\">{parentsStr}{(parentList.Count() > 5 ? " ..." : "")}</span>";
                            }
                        }
                    }
                }
            }

            // Hours are recalculated only when the table shows them. With no matching active
            // filter, the value already loaded on the entity is formatted as it is.
            if (dt.Columns.Contains("hours"))
            {
                // SingleOrDefault throws if more than one active condition uses the same column.
                // The manual and expense-date lookups depend on there being at most one of each.
                var manualFilter = filter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
                var expensesDateFilter = filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                var executorFilter = filter.Conditions.FirstOrDefault(c => c.Active && c.Column == "UserId" && c is TaskExecutorFilterCondition) as TaskExecutorFilterCondition;
                var executorGroupFilter = filter.Conditions.FirstOrDefault(c => c.Active && c.Column == "executorgroupid") as TaskExecutorGroupFilterCondition;

                // Expense-date, executor and executor-group filters combine by narrowing the same
                // query one after another. When any of them is active, the manual filter is
                // ignored.
                if (expensesDateFilter != null || executorFilter != null || executorGroupFilter != null)
                {
                    var expenses = dc.TaskExpenses.Where(x => x.TaskId == entity.Id);
                    if (expensesDateFilter != null)
                    {
                        expenses = expensesDateFilter.FilterExpenses(expenses);
                    }
                    if (executorFilter != null)
                    {
                        expenses = executorFilter.Filter(expenses);
                    }
                    if (executorGroupFilter != null)
                    {
                        expenses = executorGroupFilter.Filter(expenses, dc);
                    }

                    // Minutes are turned into hours with decimal division, for example 90 minutes
                    // gives 1.5 hours.
                    entity.Hours = expenses.Sum(e => ((decimal)e.Minutes / ((decimal?)60)));
                }
                else if (manualFilter != null && manualFilter.IsExpanses)
                {
                    // A manual expense filter is stored as "TaskExpenses.Any(predicate)". Removing
                    // the prefix and one trailing ")" leaves the predicate, which is used as a
                    // System.Linq.Dynamic.Core string expression on this task's expenses.
                    var expanses = manualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                    if (expanses[expanses.Length - 1] == ')')
                    {
                        expanses = expanses.Substring(0, expanses.Length - 1);
                    }
                    entity.Hours = dc.TaskExpenses.Where(x => x.TaskId == entity.Id).Where(expanses).Sum(e => ((decimal)e.Minutes / ((decimal?)60)));
                }
                var hours = GenerateEntity(dr["hours"]);
                // A positive total is shown as hours and minutes by HoursToHoursMinutes. Zero,
                // negative or null totals all show as "00:00".
                hours.Value = (entity.Hours > 0) ? FormatHelper.HoursToHoursMinutes(entity.Hours) : "00:00";
            }
            // Price is minutes times rate divided by 60, for example 90 minutes at a rate of 40
            // gives 60. Here only the expense-date and manual filters play a part.
            if (dt.Columns.Contains("price"))
            {
                var manualFilter = filter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
                var expensesDateFilter = filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                if (expensesDateFilter != null)
                {
                    var expenses = dc.TaskExpenses.Where(x => x.TaskId == entity.Id);
                    expenses = expensesDateFilter.FilterExpenses(expenses);
                    entity.Price = expenses.Sum(e => ((decimal?)e.Minutes * e.Rate) / ((decimal?)60));
                }
                // This is not an else branch. When both filters are active, the manual filter's
                // sum replaces the one from the expense-date filter.
                if (manualFilter != null && manualFilter.IsExpanses)
                {
                    var expanses = manualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                    if (expanses[expanses.Length - 1] == ')')
                    {
                        expanses = expanses.Substring(0, expanses.Length - 1);
                    }
                    entity.Price = dc.TaskExpenses.Where(x => x.TaskId == entity.Id).Where(expanses).Sum(e => ((decimal?)e.Minutes * e.Rate) / ((decimal?)60));
                }
                // A null or non-positive price is shown as 0. Otherwise the decimal itself is
                // stored, not a formatted string.
                var price = GenerateEntity(dr["price"]); price.Value = entity.Price > 0 ? entity.Price : 0;
            }
            // Extended fields are filled after all the built-in columns, for this row only. Child
            // rows get theirs through their own recursive call.
            GenerateExtendedFields(dc, entity, userTimeZoneId, excel, ref dr);
        }
    }
}
