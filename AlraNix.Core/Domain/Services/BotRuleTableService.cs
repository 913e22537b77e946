/*
 * Serves the bot rule table. It formats grid rows with client-side click handlers, fills the edit
 * view with the rule's linked tags, categories, companies, users and bot accounts plus lookup
 * lists, and on submit brings those five link collections in line with the submitted lists. It
 * hooks into TableService by assigning FormatRow in the constructor and by overriding PrepareView,
 * BeforeSubmit and ConvertQueryToResult. The five Update methods share one pattern on the data
 * context _dc: they find the existing links, remove those not submitted, and add links for
 * submitted values not yet linked. None of these methods saves; they only stage changes on _dc.
 */
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace AlraNix.Domain.Services
{
    public class BotRuleTableService : TableService<BotRule, BotRuleViewModel, BotRuleSubmitModel, IBotRule>
    {
        private ITableStateService _tableStateService;
        private readonly IExcelService _excelService;

        public BotRuleTableService(AlraNixDataContext dc, ITableStateService tableStateService,
            IExcelService excelService, IMapper mapper)
            : base(dc, tableStateService, mapper)
        {
            // Installs FormatRowMethod as this table's row formatter, so rows formatted through
            // FormatRow get the link handlers added below.
            FormatRow = FormatRowMethod;
            _tableStateService = tableStateService;
            _excelService = excelService;
        }

        /// <summary>
        /// Starts from the generic cell values of TableDataService.FormatRow and, for screen output
        /// only, adds an onclick handler to the cells. The "select" action calls addSelected, and
        /// any other action calls addBotRule.
        /// </summary>
        private NameValueCollection FormatRowMethod(object entity, TableState tableState, bool excel)
        {
            var cols = TableDataService.FormatRow(entity, tableState, excel);
            // The else binds to the inner if, not to this one. So Excel output returns the generic
            // cells with no links, and only the action name picks the handler.
            if (!excel)
                if (tableState.ActionName == "select")
                    TableRowFormatHelper.AddLinksToCell(cols, tableState, null, @"onclick=""return addSelected({0})""");
                else
                    TableRowFormatHelper.AddLinksToCell(cols, tableState, null, @"onclick=""return addBotRule({0})""");
            return cols;
        }

        protected override void PrepareView(BotRuleViewModel viewModel, BotRule model, IAlraNixIdentity identity)
        {
            base.PrepareView(viewModel, model, identity);
            // Tags are exposed as their string values, not ids, matching how UpdateTags matches
            // submitted tags by value.
            viewModel.BotRuleTags = model.BotRuleTags.Select(s => s.IMTag.Value).ToList();
            // The first projection keeps only the category id and its XML name. The second turns
            // the XML into the current language's text, giving one IdName per category link, keyed
            // by CategoryId.
            viewModel.BotRuleCategories = model.BotRuleCategories
                                            .Select(s => new { s.CategoryId, s.Category.NameXmlMapped }).ToList()
                                            .Select(
                                                s =>
                                                    new IdName
                                                    {
                                                        Id = s.CategoryId,
                                                        Name = s.NameXmlMapped.GetCurrentLanguageText()
                                                    }).ToList();
            viewModel.BotRuleCompanies = model.BotRuleCompanies
                .Select(
                    s =>
                        new IdName
                        {
                            Id = s.CompanyId,
                            Name = s.Company.Name
                        }).ToList();
            viewModel.BotRuleUsers = model.BotRuleUsers
                .Select(
                    s =>
                        new IdName
                        {
                            Id = s.UserId,
                            Name = s.User.Name
                        }).ToList();
            viewModel.BotRuleBotAccounts = model.BotRuleBotAccounts
                .Select(
                    s =>
                        new IdName
                        {
                            Id = s.BotAccountId,
                            Name = s.BotAccount.Name
                        }).ToList();
            // A rule without a service leaves ServiceNameXml null.
            viewModel.ServiceNameXml = model.Service?.NameXmlMapped;

            // Lists every bot account as a choice, in the order the database returns them.
            viewModel.BotAccounts = _dc.BotAccounts.Select(s => new IdName { Id = s.Id, Name = s.Name }).ToList();
            // ToList ends the database query with only Id and the XML name, so
            // GetCurrentLanguageText runs in memory on the loaded rows. The SortOrder ordering is
            // kept through the in-memory projection.
            viewModel.Priorities = _dc.Priorities.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped })
            .ToList()
            .Select(
            s =>
            new IdName
            {
                Id = s.Id,
                Name = s.NameXmlMapped.GetCurrentLanguageText()
            }).ToList();
            // Offers only schedules with no UserSchedules, meaning none already tied to a user. No
            // ordering is applied, unlike the priority, status and task type lists.
            viewModel.Schedules = _dc.Schedules.Where(s => !s.UserSchedules.Any()).Select(s => new { s.Id, s.NameXmlMapped }).ToList()
            .Select(
            s =>
            new IdName
            {
                Id = s.Id,
                Name = s.NameXmlMapped.GetCurrentLanguageText()
            }).ToList();
            viewModel.Statuses = _dc.Status.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped })
                            .ToList()
                            .Select(
                                s =>
                                    new IdName
                                    {
                                        Id = s.Id,
                                        Name = s.NameXmlMapped.GetCurrentLanguageText()
                                    }).ToList();
            viewModel.TaskTypes = _dc.TaskTypes.OrderBy(s => s.SortOrder).Select(s => new { s.Id, s.NameXmlMapped })
                            .ToList()
                            .Select(
                                s =>
                                    new IdName
                                    {
                                        Id = s.Id,
                                        Name = s.NameXmlMapped.GetCurrentLanguageText()
                                    }).ToList();
        }

        /// <summary>
        /// Runs the base step first, then syncs each link set. Each Update call touches only its
        /// own link table, so their order does not affect the result. For a model whose Id matches
        /// no link rows, nothing is removed and every submitted value is added.
        /// </summary>
        protected override void BeforeSubmit(BotRule model, BotRuleSubmitModel submitModel,
            IAlraNixIdentity identity)
        {
            base.BeforeSubmit(model, submitModel, identity);

            UpdateTags(model, submitModel, identity);
            UpdateBotAccounts(model, submitModel, identity);
            UpdateCompanies(model, submitModel, identity);
            UpdateCategories(model, submitModel, identity);
            UpdateUsers(model, submitModel, identity);
        }

        private void UpdateBotAccounts(BotRule model, BotRuleSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // A missing id list counts as empty, which removes every existing bot account link.
            // Example: links exist to accounts 1 and 2 and [2, 3] is submitted. Then delIds holds
            // the link row for 1, oldBotAccountyIds is [2], and only 3 gets a new link.
            var ids = submitModel.BotAccountIds ?? new int[0];
            var delIds =
                _dc.BotRuleBotAccounts.Where(s => s.BotRuleId == model.Id && !ids.Contains(s.BotAccountId))
                    .Select(s => s.Id)
                    .ToList();
            var oldBotAccountyIds =
                _dc.BotRuleBotAccounts.Where(s => s.BotRuleId == model.Id && ids.Contains(s.BotAccountId))
                    .Select(s => s.BotAccountId)
                    .ToList();

            // Removes by the link rows' own Ids from delIds, not by BotAccountId.
            _dc.BotRuleBotAccounts.RemoveRange(_dc.BotRuleBotAccounts.Where(s => delIds.Contains(s.Id)));

            // Ids already linked are skipped, so a kept link keeps its existing row instead of
            // being deleted and re-added.
            ids.ToList().ForEach(s =>
            {
                if (!oldBotAccountyIds.Contains(s))
                    model.BotRuleBotAccounts.Add(new BotRuleBotAccount
                    {
                        BotAccountId = s,
                        BotRule = model
                    });
            });
        }

        private void UpdateTags(BotRule model, BotRuleSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // Tags arrive as text values, not ids. Blank or whitespace entries are dropped before
            // matching, and a null list means remove all tag links.
            var ids = submitModel.TagIds?.Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray() ?? new string[0];
            // Matches existing links through the related IMTag's Value, so a tag's identity here
            // is its text.
            var delIds =
                _dc.BotRuleTags.Where(s => s.BotRuleId == model.Id && !ids.Contains(s.IMTag.Value))
                    .Select(s => s.Id)
                    .ToList();
            var oldTagyIds =
                _dc.BotRuleTags.Where(s => s.BotRuleId == model.Id && ids.Contains(s.IMTag.Value))
                    .Select(s => s.IMTag.Value)
                    .ToList();

            _dc.BotRuleTags.RemoveRange(_dc.BotRuleTags.Where(s => delIds.Contains(s.Id)));

            ids.ToList().ForEach(s =>
            {
                // Reuses an existing IMTag with the same value when one is found. Otherwise it
                // creates a new IMTag, which is staged together with the link.
                if (!oldTagyIds.Contains(s))
                    model.BotRuleTags.Add(new BotRuleTag
                    {
                        IMTag = _dc.IMTags.FirstOrDefault(t => t.Value == s) ?? new IMTag { Value = s },
                        BotRule = model
                    });
            });
        }

        private void UpdateCompanies(BotRule model, BotRuleSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // Same sync as UpdateBotAccounts, keyed by CompanyId. A null CompanyIds clears all
            // company links.
            var ids = submitModel.CompanyIds ?? new int[0];
            var delIds =
                _dc.BotRuleCompanies.Where(s => s.BotRuleId == model.Id && !ids.Contains(s.CompanyId))
                    .Select(s => s.Id)
                    .ToList();
            var oldCompanyIds =
                _dc.BotRuleCompanies.Where(s => s.BotRuleId == model.Id && ids.Contains(s.CompanyId))
                    .Select(s => s.CompanyId)
                    .ToList();

            _dc.BotRuleCompanies.RemoveRange(_dc.BotRuleCompanies.Where(s => delIds.Contains(s.Id)));

            ids.ToList().ForEach(s =>
            {
                if (!oldCompanyIds.Contains(s))
                    model.BotRuleCompanies.Add(new BotRuleCompany
                    {
                        CompanyId = s,
                        BotRule = model
                    });
            });
        }

        private void UpdateCategories(BotRule model, BotRuleSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // Same sync keyed by CategoryId. A null CategoryIds clears all category links.
            var ids = submitModel.CategoryIds ?? new int[0];
            var delIds =
                _dc.BotRuleCategories.Where(s => s.BotRuleId == model.Id && !ids.Contains(s.CategoryId))
                    .Select(s => s.Id)
                    .ToList();
            var oldCategoryIds =
                _dc.BotRuleCategories.Where(s => s.BotRuleId == model.Id && ids.Contains(s.CategoryId))
                    .Select(s => s.CategoryId)
                    .ToList();

            _dc.BotRuleCategories.RemoveRange(_dc.BotRuleCategories.Where(s => delIds.Contains(s.Id)));

            ids.ToList().ForEach(s =>
            {
                if (!oldCategoryIds.Contains(s))
                    model.BotRuleCategories.Add(new BotRuleCategory
                    {
                        CategoryId = s,
                        BotRule = model
                    });
            });
        }

        private void UpdateUsers(BotRule model, BotRuleSubmitModel submitModel, IAlraNixIdentity identity)
        {
            // Same sync keyed by UserId. A null UserIds clears all user links.
            var ids = submitModel.UserIds ?? new int[0];
            var delIds =
                _dc.BotRuleUsers.Where(s => s.BotRuleId == model.Id && !ids.Contains(s.UserId))
                    .Select(s => s.Id)
                    .ToList();
            var oldUserIds =
                _dc.BotRuleUsers.Where(s => s.BotRuleId == model.Id && ids.Contains(s.UserId))
                    .Select(s => s.UserId)
                    .ToList();

            _dc.BotRuleUsers.RemoveRange(_dc.BotRuleUsers.Where(s => delIds.Contains(s.Id)));

            ids.ToList().ForEach(s =>
            {
                if (!oldUserIds.Contains(s))
                    model.BotRuleUsers.Add(new BotRuleUser
                    {
                        UserId = s,
                        BotRule = model
                    });
            });
        }

        /// <summary>
        /// Projects each rule into a BotRuleSubmitModel for table results, keeping the query
        /// deferred. Names stay as raw XML and are not turned into language text. The linked lists
        /// carry each link row's own Id rather than the target's id, unlike PrepareView, which uses
        /// the category, company, user and bot account ids.
        /// </summary>
        public override IQueryable ConvertQueryToResult(IQueryable<BotRule> query)
        {
            return query.Select(s => new BotRuleSubmitModel
            {
                Id = s.Id,
                PriorityNameXml = s.Priority.NameXmlMapped,
                ScheduleNameXml = s.Schedule.NameXmlMapped,
                StatusNameXml = s.Status.NameXmlMapped,
                TaskTypeNameXml = s.TaskType.NameXmlMapped,
                ServiceNameXml = s.Service.NameXmlMapped,
                Weight = s.Weight,
                BotRuleCategories = s.BotRuleCategories.Select(s => new IdName { Id = s.Id, Name = s.Category.NameXmlMapped }).ToList(),
                BotRuleCompanies = s.BotRuleCompanies.Select(s => new IdName { Id = s.Id, Name = s.Company.Name }).ToList(),
                BotRuleBotAccounts = s.BotRuleBotAccounts.Select(s => new IdName { Id = s.Id, Name = s.BotAccount.Name }).ToList(),
                BotRuleUsers = s.BotRuleUsers.Select(s => new IdName { Id = s.Id, Name = s.User.Name }).ToList(),
                BotRuleTags = s.BotRuleTags.Select(s => s.IMTag.Value).ToList(),
            });
        }
    }
}
