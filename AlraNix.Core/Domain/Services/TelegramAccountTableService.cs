/*
 * Manages bot accounts of the Telegram type as a table: it filters and projects rows, adds click
 * handlers to cells, and fills the edit form's lookup lists. It also creates a default routing
 * rule for a new account and keeps the account's Telegram hook in step with its token and disabled
 * flag. BeforeEntityInitialized stores the hooked account's token in a field that Update reads
 * after the base update. Those two calls therefore share instance state and must run in that
 * order.
 */
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Resources;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    public class TelegramAccountTableService : TableService<BotAccount, TelegramAccountViewModel, TelegramAccountSubmitModel, IBotAccount>
    {
        private ITableStateService _tableStateService;
        private readonly IExcelService _excelService;

        /// <summary>
        /// Stays null unless the entity being edited was hooked when BeforeEntityInitialized ran;
        /// Update uses it to unhook the previous token.
        /// </summary>
        private string _oldToken;

        public TelegramAccountTableService(
            AlraNixDataContext dc,
            ITableStateService tableStateService,
            IExcelService excelService,
            IMapper mapper) : base(dc, tableStateService, mapper)
        {
            // Replaces the base row formatter with one that adds JavaScript click handlers.
            FormatRow = FormatRowMethod;
            _tableStateService = tableStateService;
            _excelService = excelService;
        }

        private NameValueCollection FormatRowMethod(object entity, TableState tableState, bool excel)
        {
            var nvc = TableDataService.FormatRow(entity, tableState, excel);

            // Excel exports keep the plain cell values; links are added only for the on-screen
            // table.
            if (!excel)
            {
                // In the "select" action a click calls addSelected; in any other action it calls
                // addTelegramAccount.
                if (tableState.ActionName == "select")
                {
                    TableRowFormatHelper.AddLinksToCell(nvc, tableState, null, "onclick=\"return addSelected({0})\"");
                }
                else
                {
                    TableRowFormatHelper.AddLinksToCell(nvc, tableState, null, "onclick=\"return addTelegramAccount({0})\"");
                }
            }

            return nvc;
        }


        protected override IQueryable<BotAccount> Filter(TableState tableState, IQueryable<BotAccount> query)
        {
            // Narrows the query to Telegram accounts before the base filtering runs.
            query = query.Where(s => s.BotType == Enums.BotTypeEnum.Telegram);
            return base.Filter(tableState, query);
        }

        protected override void PrepareView(TelegramAccountViewModel viewModel, BotAccount model, IAlraNixIdentity identity)
        {
            base.PrepareView(viewModel, model, identity);

            // Only a new account gets CreateFromUnregUsers on by default and the priority, status
            // and task type lists used to build its first rule. Each list is read from the
            // database first and localized in memory by GetCurrentLanguageText.
            if (viewModel.Id == 0)
            {
                viewModel.CreateFromUnregUsers = true;

                viewModel.Priorities = _dc.Priorities.OrderBy(s => s.SortOrder)
                    .Select(s => new
                    {
                        s.Id,
                        s.NameXmlMapped
                    })
                    .ToList()
                    .Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() })
                    .ToList();

                viewModel.Statuses = _dc.Status.OrderBy(s => s.SortOrder)
                    .Select(s => new
                    {
                        s.Id,
                        s.NameXmlMapped
                    })
                    .ToList()
                    .Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() })
                    .ToList();

                viewModel.TaskTypes = _dc.TaskTypes.OrderBy(s => s.SortOrder)
                    .Select(s => new
                    {
                        s.Id,
                        s.NameXmlMapped
                    })
                    .ToList()
                    .Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() })
                    .ToList();
            }

            viewModel.RoleName = model.Role?.Name;
            viewModel.DefaultUserName = model.DefaultUser?.Name;
            viewModel.CompanyName = model.Company?.Name;

            // The role list is filled for both new and existing accounts.
            viewModel.Roles = _dc.Roles.OrderBy(s => s.SortOrder)
                    .Select(s => new
                    {
                        s.Id,
                        s.NameXmlMapped
                    })
                    .ToList()
                    .Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() })
                    .ToList();
        }

        protected override void BeforeEntityInitialized(BotAccount entity, TelegramAccountSubmitModel submitModel, IAlraNixIdentity identity)
        {
            if (entity.Hooked)
            {
                // Keeps the token the account was hooked with before base initialization runs, so
                // Update can still unhook it if the token changes.
                _oldToken = entity.Token;
            }

            base.BeforeEntityInitialized(entity, submitModel, identity);
        }

        protected override void BeforeSubmit(BotAccount model, TelegramAccountSubmitModel submitModel, IAlraNixIdentity identity)
        {
            base.BeforeSubmit(model, submitModel, identity);

            // A new account, or one with an empty key, gets a freshly generated secret key.
            if (model.Id == 0 || model.SecretKey == Guid.Empty)
            {
                model.SecretKey = Guid.NewGuid();
            }

            if (submitModel.Id == 0)
            {
                // The default rule is added only on create, and only if service, priority and task
                // type are all positive. A missing status becomes 0. For example, ServiceId 5,
                // PriorityId 2 and TaskTypeId null add no rule.
                if (submitModel.ServiceId.GetValueOrDefault() > 0 && submitModel.PriorityId.GetValueOrDefault() > 0 && submitModel.TaskTypeId.GetValueOrDefault() > 0)
                {
                    Models.BotRule r = new BotRule
                    {
                        Weight = 100,
                        ServiceId = submitModel.ServiceId.GetValueOrDefault(),
                        TaskTypeId = submitModel.TaskTypeId,
                        PriorityId = submitModel.PriorityId,
                        StatusId = submitModel.StatusId.GetValueOrDefault()
                    };

                    model.BotRuleBotAccounts.Add(new BotRuleBotAccount { BotAccount = model, BotRule = r });
                }
            }
        }

        public async override Task<int> Update(TelegramAccountSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // The base update returns the saved id, and the account is reloaded by it to read its
            // saved token and flags.
            var res = await base.Update(submitModel, identity);

            var model = await _dc.BotAccounts.FirstOrDefaultAsync(s => s.Id == res);

            bool updated = false;

            // && binds tighter than ||, so the hook is removed when a non-blank old token differs
            // from the new one, or when the account is disabled yet still hooked. If the token
            // changes from A to B, A is unhooked here and B is hooked by the next block.
            if (_oldToken != model.Token && !string.IsNullOrWhiteSpace(_oldToken) || (model.Disabled && model.Hooked))
            {
                await TelegramService.DisableTelegramBot(_oldToken);
                model.Hooked = false;
                updated = true;
            }

            // An enabled account with a token and no hook is registered with Telegram. The webhook
            // uses the "SystemPath" setting and the configured certificate, and the bot name is
            // then read with the new token.
            if (!model.Disabled && !string.IsNullOrWhiteSpace(model.Token) && !model.Hooked)
            {
                var path = await _dc.Settings.Where(s => s.Key == "SystemPath").Select(s => s.Value).FirstOrDefaultAsync();

                await TelegramService.EnableTelegramBot(_dc, model, path, ConfigurationHelper.AppSettings["telegramSertificate"]);

                model.Hooked = true;
                updated = true;
                model.BotName = await TelegramService.GetTelegramBotName(model.Token);
            }

            // Fills a still-blank bot name. Any failure here is swallowed, leaving the name blank
            // without failing the update.
            try
            {
                if (string.IsNullOrWhiteSpace(model.BotName))
                {
                    model.BotName = await TelegramService.GetTelegramBotName(model.Token);
                    updated = true;
                }
            }
            catch { }

            // Changes are saved only when the hook state or the bot name changed.
            if (updated)
            {
                await _dc.SubmitChangesAsync();
            }

            return res;
        }

        /// <summary>
        /// Projects accounts into the grid's view model, reading user, company and role names
        /// through navigation properties.
        /// </summary>
        public override IQueryable ConvertQueryToResult(IQueryable<BotAccount> query)
        {
            return query.Select(s => new TelegramAccountViewModel
            {
                Id = s.Id,
                Name = s.Name,
                StartDescription = s.StartDescription,
                DefaultUserName = s.DefaultUser.Name,
                CompanyName = s.Company.Name,
                RoleName = s.Role.Name,
                CreateFromUnregUsers = s.CreateFromUnregUsers,
                Disabled = s.Disabled
            });
        }

    }
}
