/*
 * Backs the admin table and edit form for WhatsApp bot accounts on top of the generic TableService
 * for BotAccount. Listing narrows rows to WhatsApp accounts, and row formatting adds click
 * handlers except in Excel export. The edit form gets lookup lists, and a new account gets default
 * values. Saving goes through BeforeEntityInitialized, which records the hooked token in
 * _oldToken, then BeforeSubmit for validation and the optional default rule. Update then
 * reconciles the WhatsApp hook against the saved state. Because _oldToken lives on the instance,
 * the token captured before saving is what Update later compares against.
 */
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    public class WhatsappAccountTableService : TableService<BotAccount, WhatsappAccountViewModel, WhatsappAccountSubmitModel, IBotAccount>
    {
        private ITableStateService _tableStateService;
        private readonly IExcelService _excelService;

        /// <summary>
        /// Token the account had before editing. It is set only when the loaded entity was hooked,
        /// so otherwise it stays null unless an earlier call on this instance set it.
        /// </summary>
        private string _oldToken;

        public WhatsappAccountTableService(AlraNixDataContext dc, ITableStateService tableStateService, IExcelService excelService, IMapper mapper)
            : base(dc, tableStateService, mapper)
        {
            // Routes row formatting through FormatRowMethod so list rows get WhatsApp-specific
            // links.
            FormatRow = FormatRowMethod;
            _tableStateService = tableStateService;
            _excelService = excelService;
        }
        /// <summary>
        /// Форматирование строки
        /// </summary>
        /// <param name="entity">Модель строки</param>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="excel">Флаг выгрузки</param>
        /// <returns></returns>
        private NameValueCollection FormatRowMethod(object entity, TableState tableState, bool excel)
        {
            // Excel export keeps the plain formatted row. Only on-screen rows get onclick links,
            // with {0} handed to AddLinksToCell as a placeholder.
            var row = TableDataService.FormatRow(entity, tableState, excel);
            if (!excel)
            {
                // The "select" action uses the row to pick an account through addSelected. Every
                // other action opens it through addWhatsappAccount.
                if (tableState.ActionName == "select")
                {
                    row.AddLinksToCell(tableState, property: "onclick=\"return addSelected({0})\"");
                }
                else
                {
                    row.AddLinksToCell(tableState, property: "onclick=\"return addWhatsappAccount({0})\"");
                }
            }

            return row;
        }

        /// <summary>
        /// Обработчик фильтра
        /// </summary>
        /// <param name="tableState"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        protected override IQueryable<BotAccount> Filter(TableState tableState, IQueryable<BotAccount> query)
        {
            // Applied before the base filter, so user-chosen filters and paging only ever see
            // WhatsApp accounts.
            query = query.Where(s => s.BotType == Enums.BotTypeEnum.Whatsapp);

            return base.Filter(tableState, query);
        }

        /// <summary>
        /// Создает видимую модель
        /// </summary>
        /// <param name="viewModel">Видимая модель (заполняемая)</param>
        /// <param name="model">Модель из БД</param>
        /// <param name="identity">Пользователь</param>
        protected override void PrepareView(WhatsappAccountViewModel viewModel, BotAccount model, IAlraNixIdentity identity)
        {
            base.PrepareView(viewModel, model, identity);

            // Only a new account gets CreateFromUnregUsers on by default and the priority, status
            // and task-type lists used to build its first rule.
            if (viewModel.Id == 0)
            {
                viewModel.CreateFromUnregUsers = true;
                // ToList pulls Id and the XML name into memory first, so GetCurrentLanguageText
                // runs in .NET and not inside the database query.
                viewModel.Priorities = _dc.Priorities.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped }).ToList().Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() }).ToList();
                viewModel.Statuses = _dc.Status.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped }).ToList().Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() }).ToList();
                viewModel.TaskTypes = _dc.TaskTypes.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped }).ToList().Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() }).ToList();
            }
            viewModel.RoleName = model.Role?.Name;
            viewModel.DefaultUserName = model.DefaultUser?.Name;
            viewModel.CompanyName = model.Company?.Name;

            // Roles are loaded for both new and existing accounts.
            viewModel.Roles = _dc.Roles.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped }).ToList().Select(s => new IdName { Id = s.Id, Name = s.NameXmlMapped.GetCurrentLanguageText() }).ToList();
        }

        protected override void BeforeEntityInitialized(BotAccount entity, WhatsappAccountSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // The old token is kept only for a hooked account, because Update needs it to unhook
            // or to detect a token change.
            if (entity.Hooked)
            {
                this._oldToken = entity.Token;
            }

            base.BeforeEntityInitialized(entity, submitModel, identity);
        }

        /// <summary>
        /// Корректирует модель перед отправкой на сохранение в БД
        /// </summary>
        /// <param name="model">Модель из БД</param>
        /// <param name="submitModel">Модель для сохранения в БД</param>
        /// <param name="identity">Пользователь</param>
        protected override void BeforeSubmit(BotAccount model, WhatsappAccountSubmitModel submitModel, IAlraNixIdentity identity)
        {
            base.BeforeSubmit(model, submitModel, identity);

            // Token uniqueness is checked across all bot accounts of any type, skipping only the
            // record being saved.
            if (_dc.BotAccounts.Any(s => s.Token == submitModel.Token && s.Id != submitModel.Id))
            {
                throw new Exception("Данный ключ API уже используется");
            }

            // A new account, or one whose SecretKey is still empty, gets a fresh Guid. An existing
            // key is never replaced.
            if(model.Id == 0 || model.SecretKey == Guid.Empty)
            {
                model.SecretKey = Guid.NewGuid();
            }

            // A default rule is attached only on creation and only when ServiceId, PriorityId and
            // TaskTypeId are all positive. For example, Service 3, Priority 2, TaskType 5 and no
            // status give a rule with Weight 100 and StatusId 0.
            if (submitModel.Id == 0)
            {
                if(submitModel.ServiceId > 0)
                {
                    if(submitModel.PriorityId > 0)
                    {
                        if(submitModel.TaskTypeId > 0)
                        {
                            var rule = new BotRule { Weight = 100, ServiceId = submitModel.ServiceId.GetValueOrDefault(),
                                TaskTypeId = submitModel.TaskTypeId, PriorityId = submitModel.PriorityId, StatusId = submitModel.StatusId.GetValueOrDefault() };
                            model.BotRuleBotAccounts.Add(new BotRuleBotAccount { BotAccount = model, BotRule = rule });
                        }
                    }
                }
            }
        }

        public override async Task<int> Update(WhatsappAccountSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // res is the id that base.Update returns, and it is used to reload the saved account.
            var res = await base.Update(submitModel, identity);
            var model = await _dc.BotAccounts.FirstOrDefaultAsync(s => s.Id == res);
            var hasChanged = false;
            if(model?.BotType != Enums.BotTypeEnum.Whatsapp)
            {
                model.BotType = Enums.BotTypeEnum.Whatsapp;
                hasChanged = true;
            }
            // A disabled account that is still hooked is unhooked using the token captured before
            // editing.
            if (model.Disabled && model.Hooked)
            {
                await WhatsappService.DisableWhatsappBot(this._dc, this._oldToken);
                model.Hooked = false;
                hasChanged = true;
            }
            // Hooking happens when the token differs from the captured one, is not blank and the
            // account is enabled. For example, if hooked token A is changed to B, B is hooked. An
            // unhooked account has _oldToken null, so any non-blank token enables it.
            if (_oldToken != model.Token
                && !string.IsNullOrWhiteSpace(model.Token)
                && !model.Disabled)
            {
                // The SystemPath setting is passed to EnableWhatsappBot as the url.
                var url = await this._dc.Settings.Where(s => s.Key == "SystemPath").Select(s => s.Value).FirstOrDefaultAsync();
                await WhatsappService.EnableWhatsappBot(this._dc, model, url);
                model.Hooked = true;
                hasChanged = true;
            }
            // A second save runs only when the type or the hook state changed.
            if (hasChanged)
            {
                await _dc.SubmitChangesAsync();
            }

            return res;
        }

        /// <summary>
        /// Выбор указанных колонок
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public override IQueryable ConvertQueryToResult(IQueryable<BotAccount> query)
        {
            // Projects each row into a flat list shape, with the names of the default user,
            // company and role taken from their navigations.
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
