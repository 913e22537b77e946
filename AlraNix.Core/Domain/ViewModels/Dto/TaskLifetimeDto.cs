/*
 * A display-ready entry of a task's history. The main constructor turns a TaskLifetimeView into
 * strings for the page: dates are converted to the given time zone and formatted, comments are
 * HTML-escaped and linkified, and file names become links. The parameterless constructor leaves
 * every property at its default.
 */
using Newtonsoft.Json;
using System;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.ViewModels.Dto
{
    public class TaskLifetimeDto
    {
        public TaskLifetimeDto()
        {
        }

        public TaskLifetimeDto(TaskLifetimeView v, string timeZoneId, bool showComment = true)
        {
            Id = v.Id;
            // The stored file list goes through Models.Task.GetFileNames and then into
            // GetFileLinks with true.
            AddedFiles = Models.Task.GetFileLinks(Models.Task.GetFileNames(v.AddedFiles), true);
            IsPublic = v.IsPublic;
            Color = v.Color;
            // The year is taken from the unconverted value and compared with the local current
            // year. A same-year change uses "d MMMM, HH:mm" with a month name from the current
            // culture; any other year uses "dd.MM.yyyy, HH:mm".
            Changed = v.Changed.Year == DateTime.Now.Year ?
               v.Changed.ConvertToTimeZone(timeZoneId).ToString("d MMMM, HH:mm") :
               v.Changed.ConvertToTimeZone(timeZoneId).ToString("dd.MM.yyyy, HH:mm");
            // Formatted the same way as Changed; an empty string when the comment was never
            // edited.
            CommentEditDate = v.CommentEditDate is not null ? (v.CommentEditDate.Value.Year == DateTime.Now.Year ?
                v.CommentEditDate.Value.ConvertToTimeZone(timeZoneId).ToString("d MMMM, HH:mm") :
                v.CommentEditDate.Value.ConvertToTimeZone(timeZoneId).ToString("dd.MM.yyyy, HH:mm")) :
                   "";
            // Empty when showComment is false; otherwise the comment is HTML-escaped before URLs
            // become links, and the ?. keeps a null result null.
            Comments = !showComment ? "" : HtmlHelper.EscapeHtml(v.Comments)?.ReplaceUrlsWithLinks();
            Creator = v.Creator;
            // Lower-cased text of the device OS; a null value stays null.
            DeviceOS = v.DeviceOS?.ToString()?.ToLower();
            DeviceVer = v.DeviceVer;
            Executors = v.Executors;
            IsCommentEditable = v.IsCommentEditable;
            Participants = v.Participants;
            StatusId = v.StatusId;
            StatusImage16 = v.StatusImage16;
            StatusIsConcurrence = v.StatusIsConcurrence;
            StatusName = v.StatusName;
            TaskId = v.TaskId;
            UserId = v.UserId;
            UserName = v.UserName;
        }

        public int Id { get; set; }
        public int TaskId { get; set; }
        public string Executors { get; set; }
        public string Participants { get; set; }
        public bool IsPublic { get; set; }
        public int? StatusId { get; set; }
        public bool? StatusIsConcurrence { get; set; }
        public string StatusImage16 { get; set; }
        public string StatusName { get; set; }
        public string Comments { get; set; }
        public string UserName { get; set; }
        public string Changed { get; set; }
        public string Creator { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// Empty when UserId has no value; otherwise the id text is passed to
        /// FormatHelper.EncodeRsa.
        /// </summary>
        public string UserHashId
            => UserId.HasValue ? FormatHelper.EncodeRsa(UserId.ToString()) : string.Empty;
        public string DeviceOS { get; set; }
        public string DeviceVer { get; set; }
        public string AddedFiles { get; set; }
        public bool IsCommentEditable { get; set; }
        public string CommentEditDate { get; set; }
        public string Color { get; set; }
    }
}
