using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// The dialog both bots share: a chat of a known user makes a task by the account's rules, later
    /// messages become comments on it until it is closed or the user writes /new.
    /// </summary>
    public abstract class BotService
    {
        protected readonly AlraNixDataContext _dc;
        protected readonly ITaskService _taskService;

        protected BotService(AlraNixDataContext dc, ITaskService taskService)
        {
            _dc = dc;
            _taskService = taskService;
        }

        protected static string Setting(string key) => ConfigurationHelper.Configuration?["AppSettings:" + key] is { Length: > 0 } v ? v : null;

        protected static string Res(string key) => ResourceHelper.GeneralResource(key.Contains('.') ? key : "Bot." + key);

        protected async Task<BotAccount> GetAccount(Guid secretKey, BotTypeEnum type) =>
            await _dc.BotAccounts.FirstOrDefaultAsync(s => s.SecretKey == secretKey && s.BotType == type && !s.Disabled) ?? throw new HttpException(403, "Unknown bot key");

        protected static string Digits(string phone)
        {
            var d = new string((phone ?? "").Where(char.IsDigit).ToArray());
            return d.Length < 5 ? null : d.Length > 10 ? d[^10..] : d;
        }

        /// <summary>The user with this phone (last ten digits compared), else a new one or the default user of the account as it allows.</summary>
        protected async Task<User> FindOrCreateUser(BotAccount account, string phone, string name)
        {
            var d = Digits(phone);
            if (d == null) return null;
            var user = (await _dc.Users.Where(u => !u.IsArchive && (u.Phone != null || u.MobilePhone != null || u.UserPhones.Any()))
                    .Include(u => u.UserPhones).ToListAsync())
                .FirstOrDefault(u => new[] { u.Phone, u.MobilePhone }.Concat(u.UserPhones.Select(p => p.Phone)).Any(p => Digits(p) == d));
            if (user == null && account.CreateFromUnregUsers && account.CompanyId.HasValue && account.RoleId.HasValue)
            {
                user = new User { Name = string.IsNullOrWhiteSpace(name) ? phone : name, MobilePhone = phone, CompanyId = account.CompanyId.Value, RoleId = account.RoleId.Value, Changed = DateTime.Now };
                try
                {
                    // The executor-seat limit holds for users made by the bot as for any other.
                    SecurityHelper.IsExecutorsCountExceeded(_dc, new User(), user);
                    _dc.Users.Add(user);
                    await _dc.SubmitChangesAsync();
                }
                catch (ArgumentException)
                {
                    user = null;
                }
            }
            return user ?? (account.DefaultUserId.HasValue ? await _dc.Users.FirstOrDefaultAsync(u => u.Id == account.DefaultUserId) : null);
        }

        /// <summary>The rule of the account with the highest weight that this user's message satisfies.</summary>
        protected async Task<BotRule> GetRule(BotAccount account, User user, string text)
        {
            var rules = await _dc.BotRules.Where(r => r.BotRuleBotAccounts.Any(a => a.BotAccountId == account.Id))
                .Include(r => r.BotRuleUsers).Include(r => r.BotRuleCompanies).Include(r => r.BotRuleTags).ThenInclude(t => t.IMTag)
                .Include(r => r.BotRuleCategories).Include(r => r.Schedule)
                .OrderByDescending(r => r.Weight).ThenByDescending(r => r.BotRuleTags.Count).ToListAsync();
            var now = DateTime.Now;
            return rules.FirstOrDefault(r =>
                (r.Schedule == null || r.Schedule.GetEstimatedTime(now, now.AddMinutes(1)) > TimeSpan.Zero)
                && (r.BotRuleUsers.Count == 0 || r.BotRuleUsers.Any(u => u.UserId == user.Id))
                && (r.BotRuleCompanies.Count == 0 || r.BotRuleCompanies.Any(c => c.CompanyId == user.CompanyId))
                && r.BotRuleTags.All(t => t.IMTag != null && (text ?? "").Contains(t.IMTag.Value, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Takes one message of the user in the chat: a comment on the dialog's open task, else a new task by the rules.
        /// Returns the answer for the chat.
        /// </summary>
        protected async Task<string> HandleMessage(BotAccount account, User user, string chatId, string text, List<Tuple<string, byte[]>> files)
        {
            var dialog = await _dc.BotDialogs.Where(d => d.BotAccountId == account.Id && d.ChatId == chatId && d.UserId == user.Id)
                .OrderByDescending(d => d.LastMessageDate).FirstOrDefaultAsync();
            if (dialog == null) _dc.BotDialogs.Add(dialog = new BotDialog { BotAccountId = account.Id, UserId = user.Id, ChatId = chatId });
            dialog.LastMessageDate = DateTime.Now;
            text = text?.Trim();
            if (text == "/start")
            {
                await _dc.SubmitChangesAsync();
                return string.IsNullOrWhiteSpace(account.StartDescription) ? Res("Welcome") : account.StartDescription;
            }
            var task = dialog.TaskId == null ? null : await _dc.Tasks.Include(t => t.Status).FirstOrDefaultAsync(t => t.Id == dialog.TaskId);
            if (text != null && text.StartsWith("/new"))
            {
                task = null;
                text = text.Substring(4).Trim();
            }
            if (string.IsNullOrWhiteSpace(text) && (files == null || files.Count == 0)) return null;
            try
            {
                var principal = new AlraNixPrincipal(new AlraNixIdentity(user, _dc), user.GetPermissions(_dc));
                if (task != null && !task.Status.IsFinal)
                {
                    AddFiles(task, user, files);
                    await _dc.SubmitChangesAsync();
                    _taskService.AddComentTaskList(task.Id, null, string.IsNullOrWhiteSpace(text) ? string.Join(", ", files.Select(f => f.Item1)) : text, (IAlraNixIdentity)principal.Identity);
                    return $"#{task.Id}: {Res("Task.CommentsAdded")}";
                }
                var rule = await GetRule(account, user, text);
                if (rule == null)
                {
                    await _dc.SubmitChangesAsync();
                    return Res("RuleNotFound");
                }
                var service = await _dc.Services.FirstAsync(s => s.Id == rule.ServiceId);
                var categoryIds = service.GetCategories(_dc).Select(c => c.Id).ToList();
                task = new Task { IsFromBot = true };
                var name = (text ?? files[0].Item1).Split('\n')[0];
                await _taskService.UpdateTask(_dc, task, TaskSubmitEnums.SubmitFrom.Mail, new TaskSubmitModel
                {
                    Name = name.Length > 100 ? name.Substring(0, 100) : name,
                    Description = text,
                    CreatorId = user.Id,
                    ServiceId = rule.ServiceId,
                    TypeId = rule.TaskTypeId ?? await _dc.ServiceTaskTypes.Where(s => s.ServiceId == rule.ServiceId).Select(s => s.TaskTypeId).FirstOrDefaultAsync(),
                    StatusId = rule.StatusId,
                    PriorityId = rule.PriorityId ?? 0,
                    CategoryIds = rule.BotRuleCategories.Select(c => c.CategoryId).Where(categoryIds.Contains).ToArray(),
                    ExecutorIds = new int[0],
                    ParticipantIds = new int[0],
                    CreatorIP = account.BotType.ToString()
                }, principal);
                dialog.TaskId = task.Id;
                AddFiles(task, user, files);
                await _dc.SubmitChangesAsync();
                return $"{Res("Task.Created")} #{task.Id}: {task.Name}";
            }
            catch (Exception e)
            {
                // The chat gets the reason (no access, a required field...) instead of the webhook failing and being sent again.
                _dc.DiscardChanges();
                return e is AlraNixWebException ? Res("Task.NoAccess") : e.Message;
            }
        }

        private void AddFiles(Task task, User user, List<Tuple<string, byte[]>> files)
        {
            if (files == null || files.Count == 0) return;
            var batch = TaskHelper.GetNextBatchNumber(_dc, task);
            foreach (var f in files)
                task.TaskFiles.Add(new TaskFile { Name = f.Item1, Data = f.Item2, Created = DateTime.Now, CreatorId = user.Id, Batch = batch });
            _dc.SubmitChanges();
            task.CheckAddedFiles(_dc);
        }
    }
}
