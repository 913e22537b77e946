using AlraNix.Common;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using MimeKit;
using MimeKit.Utils;
using Novell.Directory.Ldap;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqKit;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NPOI.Util;
using Microsoft.Extensions.Configuration;
using AlraNix.Domain.Mail;
using AlraNix.Security;
using AlraNix.Helpers;
using System.Data.Common;
using System.Xml.Linq;

namespace AlraNix.Agent
{
    public partial class AlraNixAgent : IDisposable
    {

        async Task<bool> SendNotifications(ElvetixSmtpClient mc, int notificationOlder)
        {
            bool result = false;

            try
            {
                // One timestamp for both the query and the expiry cutoff, so every row in the
                // batch is judged against the same moment.
                var now = DateTime.Now;

                // Only unsent e-mail rows whose deadline and reaction dates are empty or already
                // past. At most 1000 rows per call; the caller can loop while the result is true.
                var notifications = await _context.Notifications.Where(n => n.IsSent == null && !n.IsSms &&
                    (n.DeadlineDate == null || n.DeadlineDate < now) && (n.ReactionDate == null || n.ReactionDate < now))
                    .Take(1000).ToListAsync();

                foreach (var notification in notifications)
                {

                    // Rows must not be sent if they are older than notificationOlder days.
                    ElvetixSmtpClient client = mc;

                    //Проверяем, что не вышло время жизни уведомления
                    //(из настроек notificationOlder)                   
                    DateTime dateTime = now - (new TimeSpan(notificationOlder * 1, 0, 0, 0));
                    // Expiry cutoff is now minus notificationOlder days (e.g. 3 gives now-3d). A
                    // row with no deadline or reaction date expires by InsertDate; otherwise any
                    // deadline or reaction date before the cutoff expires it. && binds tighter
                    // than ||, so the three clauses are alternatives.
                    if (notification.InsertDate < dateTime && 
                            notification.ReactionDate == null 
                            && 
                            notification.DeadlineDate == null
                            || 
                            notification.DeadlineDate != null && notification.DeadlineDate < dateTime
                            || 
                            notification.ReactionDate != null && notification.ReactionDate < dateTime
                       ) 
                    {

                        Log(
                            "Ошибка при отправке уведомлений",
                            "Error sending notifications",
                            string.Format("Уведомление №{0} создано слишком давно", notification.Id),
                            string.Format("Notification №{0} is too old", notification.Id),
                            EventLogType.Error,
                            _connectionString
                        );
                        // IsSent=false marks the row as handled without sending, so the
                        // IsSent==null query never picks it up again.
                        notification.IsSent = false;
                        continue;
                    }

                    //Получаем чистый email
                    string email = ExtractEmailFromRecipient(notification.Recipient);

                    //Отправляем только валидные email
                    if (email.Contains(",") || ValidateEmail(email))
                    {
                        try
                        {
                            //Проверяем правильность EmailFrom
                            if (notification.EmailFrom != null && !ValidateEmail(notification.EmailFrom))
                            {
                                Log(
                                        "Ошибка при отправке уведомлений",
                                        "Error sending notifications",
                                        string.Format("Ошибка при отправке уведомления по заявке № {0}. Неверный формат адрес отправителя: {1}", notification.TaskId, notification.EmailFrom),
                                        string.Format("Error sending notification for ticket № {0}. Wrong format for EmailFrom: {1}", notification.TaskId, notification.EmailFrom),
                                        EventLogType.Error,
                                        _connectionString
                                    );
                                // A bad EmailFrom closes the row without sending, so the
                                // IsSent==null query never picks it up again.
                                notification.IsSent = false;
                                continue;
                            }


                            // Отправка почты
                            await client.SendAsync(notification);

                            // Local time, matching the DateTime.Now used for the query and cutoff.
                            notification.SentDate = DateTime.Now; //фиксируем дату отправки уведомления
                            notification.IsSent = true;

                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // Joins every inner exception message plus the outer stack trace,
                                // so the SMTP root cause reaches the log.
                                string exceptionMessage = ex.Message;
                                Exception innerEx = ex.InnerException;
                                while (innerEx != null)
                                {
                                    exceptionMessage += "\n" + innerEx.Message;
                                    innerEx = innerEx.InnerException;
                                }
                                exceptionMessage += ex.StackTrace;

                                Log(
                                "Ошибка при отправке уведомлений",
                                "Error sending notifications",
                                string.Format("Ошибка при отправке уведомления. Пользователь: {1}, Email: {2}. Заявка № {3}. Задание на отправку в таблице Notification № {0}. Ошибка: {4}.",
                                    notification.Id, 
                                    notification.Recipient.Remove(string.IsNullOrEmpty(notification.Recipient) ||
                                    (!string.IsNullOrEmpty(notification.Recipient) && notification.Recipient.IndexOf("<") <= 0)
                                    ? 0 : notification.Recipient.IndexOf("<")),
                                    string.IsNullOrEmpty(email) ? "<>" : email,
                                    notification.TaskId,
                                    exceptionMessage),
                                string.Format("Error sending notification. User: {1}, Email {2}. Ticket № {3}. Task for sending email in the table Notification № {0}. Error: {4}",
                                    notification.Id,
                                    notification.Recipient.Remove(string.IsNullOrEmpty(notification.Recipient) || 
                                    (!string.IsNullOrEmpty(notification.Recipient) && notification.Recipient.IndexOf("<") <= 0)
                                    ? 0 : notification.Recipient.IndexOf("<")),
                                    string.IsNullOrEmpty(email) ? "<>" : email,
                                    notification.TaskId,
                                    exceptionMessage),
                                EventLogType.Critical,
                                _connectionString
                                );

                                // A failed send is final: IsSent=false keeps it out of later
                                // queries, so there is no automatic retry.
                                notification.IsSent = false;
                            }
                            catch { }
                        }
                       
                    }
                    else
                    {
                        try
                        {
                            // An empty extracted address is not logged, but the row is still
                            // marked unsent.
                            if (!string.IsNullOrEmpty(email))
                            Log(
                                "Ошибка при отправке уведомлений", "Error sending notifications",
                                  string.Format("Ошибка при отправке уведомления. Неправильный формат email. Пользователь: {1}, Email: {2}. Заявка № {3}. Задание на отправку в таблице Notification № {0}.",
                                        notification.Id,
                                        notification.Recipient.Remove(string.IsNullOrEmpty(notification.Recipient) || (!string.IsNullOrEmpty(notification.Recipient) && notification.Recipient.IndexOf("<") <= 0)
                                        ? 0 : notification.Recipient.IndexOf("<")),
                                        string.IsNullOrEmpty(email) ? "<>" : email,
                                        notification.TaskId),
                                    string.Format("Error sending notification. Invalid email format. User: {1}, Email {2}. Ticket № {3}. Task for sending email in the table Notification № {0}.",
                                        notification.Id,
                                        notification.Recipient.Remove(string.IsNullOrEmpty(notification.Recipient) || (!string.IsNullOrEmpty(notification.Recipient) && notification.Recipient.IndexOf("<") <= 0)
                                        ? 0 : notification.Recipient.IndexOf("<")),
                                        string.IsNullOrEmpty(email) ? "<>" : email,
                                        notification.TaskId), EventLogType.Critical, _connectionString);
                        }
                        catch (Exception) { }
                        // Set outside the try, so the row is closed even if logging throws.
                        notification.IsSent = false;
                    }

                    // Saving after each row stores its outcome before the next send, so a later
                    // failure cannot lose it or cause a resend.
                    try
                    {

                        // Save notifications;
                        if (ContextHasChanges()) await _context.SubmitChangesAsync();

                    }
                    catch (Exception ex)
                    {
                        Log("Ошибка при отправке уведомлений", "Error sending notifications",
                             string.Format("Ошибка записи в таблицу notification: {0}", ex.Message),
                             string.Format("Error writing to notification table notification: {0}", ex.Message),
                             EventLogType.Error, _connectionString);
                    }
                    finally
                    {
                        // Detaching keeps the context from tracking up to 1000 entities and stops
                        // a failed save from being repeated with the next row. A row whose save
                        // failed is dropped and stays unsent.
                        _context.Entry(notification).State = EntityState.Detached;
                        email = null;
                    }
                }


                // Save notifications;
                try
                {
                    // Catch-all for anything still tracked after the loop; detached rows are no
                    // longer included.
                    if (ContextHasChanges()) 
                    _context.ForcedSubmitChanges(); 
                }
                catch (Exception ex)
                {
                    Log("Ошибка при отправке уведомлений", "Error sending notifications",
                         string.Format("Ошибка записи в таблицу notification: {0}", ex.Message),
                         string.Format("Error writing to notification table notification: {0}", ex.Message),
                         EventLogType.Error, _connectionString);
                }
                
                // True whenever any row was fetched, even if all of them expired or failed.
                result = notifications.Count() > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

#if LEGACY_WORKFLOW_MATRIX // never called; written against another data model (workflow_matrix, WorkflowRulesView)
        /// <summary>
        /// Maps task id to workflow id. It uses only unconditional workflow_matrix entries (group
        /// 3, with no user, group, precondition or approver), and only where a matching
        /// unconditional rule exists.
        /// </summary>
        async Task<Dictionary<int, int>> getWorkflowIds(List<int> taskIds, Settings currentSetting, AlraNixDataContext dc)
        {
            Dictionary<int, int> workflowIds = new Dictionary<int, int>();

            // taskIds are ints joined into the SQL text. An empty list gives "IN ()", which is
            // invalid SQL.
            string sql = $@"SELECT task_id, workflow_id, status_id FROM workflow_matrix WHERE task_id IN ({string.Join(",", taskIds)})";
            var workflowMatrix = await getListByRawSql<(int, int, int)>($@"{sql} and workflow_group_id=3 AND valid_for_user_id IS NULL
                AND valid_for_group_id IS NULL AND precondition_id IS NULL AND approver_id IS NULL;", dc);
            if (workflowMatrix.Count > 0)
            {
                // Grouping by "task_status", e.g. task 12 with status 4 gives "12_4". Splitting on
                // '_' later recovers both parts.
                var workflowMatrixTasks = workflowMatrix.GroupBy(t => t.Item1 + "_" + t.Item3).ToList();

                foreach (var wMatrixTask in workflowMatrixTasks)
                {
                    // The view stores absent conditions as "" and 0. The table query below also
                    // accepts null.
                    var workflowMatrixFromDb = await _context.WorkflowRulesView.AsNoTracking()
                        .Where(w => w.Precondition == "" && w.ConditionsDescription == "" && w.ApproverGroupId == 0)
                        .Where(w => w.StatusId == Convert.ToInt32(wMatrixTask.Key.Split('_')[1]) && w.TaskTypeId == wMatrixTask.Key.Split('_')[0]).ToListAsync();

                    if (workflowMatrixFromDb.Count == 0)
                    {
                        // Falls back to the base rules table when the view has no row.
                        var workflowRulesFromTable = await _context.WorkflowRules.Where(n => n.TaskTypeId == wMatrixTask.Key.Split('_')[0] && n.StatusId == Convert.ToInt32(wMatrixTask.Key.Split('_')[1]))
                            .Where(n => n.Precondition == null || n.Precondition == "")
                            .Where(n => n.ConditionsDescription == null || n.ConditionsDescription == "")
                            .Where(n => n.ApproverGroupId == 0).ToListAsync();
                        if (workflowRulesFromTable.Count != 0)
                        {
                            foreach (var task in wMatrixTask)
                            {
                                // If a task appears under several statuses, the last group
                                // processed wins.
                                workflowIds[task.Item1] = task.Item2;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        foreach (var task in wMatrixTask)
                        {
                            workflowIds[task.Item1] = task.Item2;
                        }
                    }
                }
            }
            return workflowIds;
        }
#endif
    }
}
