/*
 * Renders a task hierarchy as HTML for Razor views. TaskTreeView builds a div for one task and
 * turns it into a string through ToHtmlString. It then recurses into the task's children and
 * appends their markup after that div. The result is a flat run of divs indented by level rather
 * than nested elements.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Linq;
using System.Web;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Helpers
{
	public static class RazorHelper
    {
        /// <summary>
        /// Serializes the content with the default HTML encoder so that several fragments can be
        /// joined as plain strings.
        /// </summary>
        private static string ToHtmlString(this IHtmlContent content)
        {
            using var writer = new System.IO.StringWriter();
            content.WriteTo(writer, System.Text.Encodings.Web.HtmlEncoder.Default);
            return writer.ToString();
        }

        public static IHtmlContent TaskTreeView(this IHtmlHelper html, TaskTreeView task, int taskid = 0)
        {
            TagBuilder tagDiv = new TagBuilder("div");
            // An explicit taskid wins: with taskid 5 only task 5 is current. With taskid 0 the
            // task's own IsSelected flag decides, and null counts as not selected.
            var curTask = (taskid != 0 && task.Id == taskid) || (taskid == 0 && (task.IsSelected != null) && task.IsSelected.Value);
            tagDiv.MergeAttribute("class", curTask ? "ttcur" : "ttchildren taskname");
            tagDiv.MergeAttribute("taskid", task.Id.ToString());
            if (!curTask)
                tagDiv.GenerateId($"taskname_{task.Id}", "");
            // Indentation grows by 15px per level, so level 2 gives padding-left: 30px.
            tagDiv.MergeAttribute("style", $"padding-left: {task.Level * 15}px;");
            var imgStatus = new TagBuilder("img");
            imgStatus.MergeAttribute("src", $"img/statuses/{task.StatusImage16}");
            imgStatus.MergeAttribute("class", "icon16");
            imgStatus.MergeAttribute("title", task.StatusName);
            // The task name is HTML-encoded here because taskBody is later appended as raw HTML.
            string taskBody = $"{imgStatus.ToHtmlString()} {task.Id}. {HttpUtility.HtmlEncode(task.Name)}";

            if (!curTask && !task.ReadOnly)
            {
                TagBuilder tagA = new TagBuilder("a");
                tagA.MergeAttribute("href", $"task/view/{task.Id}");
                tagA.InnerHtml.AppendHtml(taskBody);
                taskBody = tagA.ToHtmlString();
                // Only top-level tasks get a details toggle and an empty popup container, whose id
                // taskdetails_{Id} ties it to that task.
                if (task.Level == 0)
                {
                    TagBuilder tagBtnDetails = new TagBuilder("a");
                    tagBtnDetails.MergeAttribute("style", "padding-left:15px;");
                    tagBtnDetails.MergeAttribute("href", "#");
                    tagBtnDetails.MergeAttribute("onclick", "return showHideTaskParentDetails(this);");
                    tagBtnDetails.InnerHtml.Append(ResourceHelper.GeneralResource("Task.ShowDetails"));
                    taskBody += tagBtnDetails.ToHtmlString();

                    TagBuilder tagDivDetails = new TagBuilder("div");
                    tagDivDetails.GenerateId($"taskdetails_{task.Id}", "");
                    tagDivDetails.AddCssClass("taskpopupwrapper");
                    TagBuilder tagDivPopUp = new TagBuilder("div");
                    tagDivPopUp.MergeAttribute("class", "popup");
                    tagDivDetails.InnerHtml.AppendHtml(tagDivPopUp.ToHtmlString());
                    taskBody += tagDivDetails.ToHtmlString();
                }
            }

            tagDiv.InnerHtml.AppendHtml(taskBody);
            var rslt = tagDiv.ToHtmlString();

            var sTaskChilds = "";
            // Skipping a child with the task's own Id stops a task listed among its own children
            // from recursing into itself. Children render in ascending Id order.
            foreach (var t in task.Childs.Where(x => x.Id != task.Id).OrderBy(x => x.Id))
                sTaskChilds += TaskTreeView(html, t, taskid)?.ToString();

            rslt += sTaskChilds;

            return new HtmlString(rslt);
        }
    }
}
