/*
 * Reads and updates task state stored through the data context: marking a task as read for a user,
 * renumbering attachment batches, measuring how long a status lasted within a period, and
 * unpacking the encrypted string carried by an evaluation mail. The two nested checker classes
 * each read one key from the Settings table once, in their constructor, and then match mail
 * subjects against the resulting regular expressions. Neither MarkAsRead overload calls a save
 * method, so staged inserts, edits and removals persist only when the caller saves the context
 * afterwards.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;

using JetBrains.Annotations;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Общий хелпер для задачи
    /// </summary>
    [PublicAPI]
    public static class TaskHelper
    {
        /// <summary>
        /// Пометить задачу как прочитанную
        /// </summary>
        /// <param name="task">Задача</param>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="user">Пользователь</param>
        public static void MarkAsRead(this Task task, AlraNixDataContext dc, IAlraNixIdentity user)
        {
            VisitedTask visitedTask;
            // The first query only checks existence; a second query loads the row when it exists.
            // With more than one row for the user and task, the first one is updated.
            if (!dc.VisitedTasks.Any(vt => vt.TaskId == task.Id && vt.UserId == user.Id))
            {
                // NewComments is not set for a new row and keeps its default; TaskView is local
                // time from DateTime.Now.
                visitedTask = new VisitedTask
                {
                    TaskId = task.Id,
                    UserId = user.Id,
                    TaskView = DateTime.Now
                };
                dc.VisitedTasks.Add(visitedTask);
            }
            else
            {
                visitedTask = dc.VisitedTasks.FirstOrDefault(vt => vt.TaskId == task.Id && vt.UserId == user.Id);
                // The row can vanish between the existence query and this load, in which case
                // nothing is changed.
                if (visitedTask == null)
                {
                    return;
                }

                visitedTask.NewComments = false;
                visitedTask.TaskView = DateTime.Now;
            }
        }

        /// <summary>
        /// Пометить задачу как прочитанную
        /// </summary>
        /// <param name="taskId">ID Задачи</param>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="user">Пользователь</param>
        public static void MarkAsRead(int taskId, AlraNixDataContext dc, IAlraNixIdentity user)
        {
            // Unlike the overload above, every matching row is loaded at once so that duplicates
            // can be pruned in the same pass.
            var list = dc.VisitedTasks.Where(vt => vt.TaskId == taskId && vt.UserId == user.Id).ToList();
            VisitedTask visitedTask;
            if (list.Count == 0)
            {
                visitedTask = new VisitedTask
                {
                    TaskId = taskId,
                    UserId = user.Id,
                    TaskView = DateTime.Now
                };
                dc.VisitedTasks.Add(visitedTask);
            }
            else
            {
                visitedTask = list.FirstOrDefault();
                if (visitedTask == null)
                {
                    return;
                }

                // The first row is kept and the others are staged for removal, e.g. three rows for
                // one user and task leave one.
                if (list.Count > 1)
                {
                    dc.VisitedTasks.RemoveRange(list.Skip(1));
                }

                visitedTask.NewComments = false;
                visitedTask.TaskView = DateTime.Now;
            }
        }

        /// <summary>
        /// Получает продолжительность статуса в зависимости от расписания
        /// </summary>
        /// <param name="interval">Продолжительность заявки</param>
        /// <param name="schedule">Расписание</param>
        /// <param name="statusDuration">Продолжительность статуса</param>
        public static TimeSpan GetStatusDuration(Interval<DateTime> interval, Schedule schedule, Interval<DateTime> statusDuration)
        {
            // Non-overlapping periods give zero at once, before any intersection is built.
            if (!interval.IsIntersection(statusDuration))
            {
                return TimeSpan.Zero;
            }

            // Example: a request from 9:00 to 12:00 and a status from 10:00 to 14:00 intersect as
            // 10:00 to 12:00.
            Interval<DateTime> intersection = interval.Intersect(statusDuration);

            // With a schedule the schedule computes the time; without one the raw span is used, so
            // the example above gives two hours.
            TimeSpan? duration = schedule != null ? schedule.GetEstimatedTime(intersection.Min, intersection.Max) : intersection.Max - intersection.Min;
            // A null or non-positive result is clamped to zero.
            return duration == null || duration.Value.TotalMinutes <= 0 ? TimeSpan.Zero : duration.Value;
        }

        /// <summary>
        /// Разделяет тему письма с оценкой на составляющие части
        /// </summary>
        /// <param name="etid">Строка тему письма</param>
        /// <param name="userId">ID пользователя</param>
        /// <param name="evalTaskId">ID задачи</param>
        /// <param name="evalEvaluationId">ID оценки</param>
        /// <param name="evalStatusId">ID статуса</param>
        public static string ParseEvaluationFromMailId(string etid, ref int userId, ref int evalTaskId, ref int evalEvaluationId, ref int evalStatusId)
        {
            string str;

            try
            {
                // The decrypted text is pipe-separated; any exception is logged with the raw input
                // and its message is returned as the error.
                str = FormatHelper.DecodeRsa(etid);
            }
            catch (Exception ex)
            {
                string messageRu = $"{ex} \n Входное значение: {etid}";
                string messageEn = $"{ex} \n Input value: {etid}";
                WriteToLogHelper.Log("Ошибка при выставлении оценки", "Error evaluating ticket", messageRu, messageEn);
                return ex.Message;
            }

            if (string.IsNullOrEmpty(str))
            {
                return ResourceHelper.GeneralResource("Task.EvaluationError");
            }

            // Fields are read from the end: last is the user, then the task, then the evaluation,
            // and the first is the status only when there are more than three parts. Example:
            // "7|12|3|45" gives status 7, evaluation 12, task 3, user 45. A part that fails to
            // parse sets its ref argument to 0.
            var strs = str.Split('|');
            int.TryParse(strs[strs.Length - 1], out userId);
            int.TryParse(strs[strs.Length - 2], out evalTaskId);
            int.TryParse(strs[strs.Length - 3], out evalEvaluationId);
            if (strs.Length > 3)
            {
                int.TryParse(strs[0], out evalStatusId);
            }

            // Null signals success; any other return value is an error message.
            return null;
        }

        /// <summary>
        /// Возвращает следующий номер пачки вложений в задаче
        /// </summary>
        /// <param name="dc">Контекст базы</param>
        /// <param name="task">Задача</param>
        public static int GetNextBatchNumber(AlraNixDataContext dc, Task task)
        {
            // Null batches are ignored and the highest batch number plus one is returned, e.g.
            // batches 1 and 3 give 4; with no numbered files the null maximum becomes 0, giving 1.
            return (dc.TaskFiles.Where(s => s.TaskId == task.Id && s.Batch != null).Max(tf => tf.Batch) ?? 0) + 1;
        }

        /// <summary>
        /// Проверяет имя темы письма на предмет совпадения с шаблоном внешнего номера
        /// </summary>
        public class ExternalSystemNumberTemplateChecker
        {
            public static readonly string SettingKey = "ExternalSystemNumberTemplate";

            private bool _canCheck;
            private Regex _regex;

            public ExternalSystemNumberTemplateChecker(AlraNixDataContext dc)
            {
                // A missing setting becomes an empty string, which leaves the checker disabled.
                string externalSystemNumberTemplate  = dc.Settings.FirstOrDefault(p => p.Key == SettingKey)?.Value ?? string.Empty;
                _init(externalSystemNumberTemplate);
            }

            public ExternalSystemNumberTemplateChecker(string externalSystemNumberTemplate)
            {
                _init(externalSystemNumberTemplate);
            }

            private void _init(string externalSystemNumberTemplate)
            {
                if (!string.IsNullOrEmpty(externalSystemNumberTemplate))
                {
                    // The setting value is used as a regular expression pattern, not as literal
                    // text.
                    _regex = new Regex(externalSystemNumberTemplate);
                    _canCheck = true;
                }
            }

            /// <summary>
            /// Проверить имя темы письма
            /// </summary>
            public string Check(string name)
            {
                if (!_canCheck)
                {
                    return string.Empty;
                }

                // Returns the first matching text, or an empty string when nothing matches.
                return _regex.Match(name).Value;
            }
        }

        /// <summary>
        /// Проверяет имя темы письма на предмет совпадения с приватным шаблоном
        /// </summary>
        public class SelfSystemNumberTemplateChecker
        {
            public static readonly string SettingKey = "SelfSystemNumberTemplatePrefix";

            private const string Id = @"([\d]+)";
            private const string FullId = @"([^-]+)-([\d]+)";
            /// <summary>
            /// The default form is "#" or "№" followed by digits; the full form inserts a code and
            /// a hyphen before the digits.
            /// </summary>
            private static readonly string IdDefault = @"[#№]" + Id;
            private static readonly string FullIdDefault = @"[#№]" + FullId;
            private Regex _idRegex;
            private Regex _fullIdRegex;
            private bool _useDefault = true;
            private string _prefix = string.Empty;
            private bool _prefixEmpty = true;

            public SelfSystemNumberTemplateChecker(AlraNixDataContext dc)
            {
                string selfSystemNumberTemplate  = dc.Settings.FirstOrDefault(p => p.Key == SettingKey)?.Value ?? string.Empty;

                if (string.IsNullOrEmpty(selfSystemNumberTemplate))
                {
                    _useDefault = true;
                    _prefix = string.Empty;
                    _prefixEmpty = true;
                    _idRegex = new Regex(IdDefault);
                    _fullIdRegex = new Regex(FullIdDefault);
                }
                else
                {
                    _useDefault = false;
                    _prefix = selfSystemNumberTemplate;
                    // A custom prefix is escaped, so it matches literally; _prefixEmpty is always
                    // false on this branch because the empty case was handled above.
                    var prefixEsc = Regex.Escape(_prefix);
                    _prefixEmpty = string.IsNullOrEmpty(_prefix);
                    _idRegex = new Regex(prefixEsc + Id);
                    _fullIdRegex = new Regex(prefixEsc + FullId);
                }
            }

            /// <summary>
            /// Получить номер задачи из имени
            /// </summary>
            /// <param name="subject">Имя (тема письма)</param>
            /// <returns><see langword="null" /> - совпадения не найдены</returns>
            public int? GetTaskId(string subject)
            {
                // A cheap Contains pre-check skips the regular expressions when the marker or
                // prefix is absent.
                if (string.IsNullOrEmpty(subject) || (!_prefixEmpty && !subject.Contains(_prefix))
                    || (_prefixEmpty && !subject.Contains("#") && !subject.Contains("№")))
                {
                    return null;
                }

                int result;

                var regexMatch = _idRegex.Match(subject);
                // The number is taken from the last capture group. If it does not fit in an int,
                // the full form is tried next.
                if (regexMatch.Success && regexMatch.Groups.Count >= 2 && int.TryParse(regexMatch.Groups[regexMatch.Groups.Count - 1].Value, out result))
                {
                    return result;
                }

                // Example with the default markers: "Re: #SRV-42" has no digit right after "#", so
                // only this pattern matches, giving 42.
                regexMatch = _fullIdRegex.Match(subject);
                if (regexMatch.Success && regexMatch.Groups.Count >= 3 && int.TryParse(regexMatch.Groups[regexMatch.Groups.Count - 1].Value, out result))
                {
                    return result;
                }

                return null;
            }

            public string GetIdPrefix(string taskId)
            {
                // In default mode no marker is added, so only the digits are returned.
                return (_useDefault ? "" : _prefix) + taskId;
            }

            public string GetFullIdPrefix(string taskId, string serviceCode)
            {
                // Example with prefix "AB": task "42" and service "SRV" give "ABSRV-42", which the
                // full-form pattern parses back to 42.
                return (_useDefault ? "" : _prefix) + serviceCode + "-" + taskId;
            }
        }
    }
}
