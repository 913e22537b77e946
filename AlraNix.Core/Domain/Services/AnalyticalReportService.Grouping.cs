/*
 * Splits an already filtered task query into report rows, one row per member of the dimension
 * picked by the group field. When zero-valued rows are not wanted, the task query is first
 * narrowed to the indicator's date span, and in most groupings only members that occur in the
 * remaining tasks are kept; otherwise a matching filter condition, if present, picks the members.
 * Each row gets a deferred Tasks query built on the same task query, so nothing is counted until
 * that query runs. For tree-shaped dimensions, members are widened with their ancestors taken from
 * the '|'-separated Path, and a row's tasks cover its subtree, found by Path prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Domain.Services;

public partial class AnalyticalReportService : BaseReportService<Models.Task, AnalyticalReportParam>
{
    /// <summary>
    /// Returns an in-memory list of AnalyticalReportViewModel rows exposed as a non-generic
    /// IQueryable. Every row's Tasks is derived from the query argument after the date narrowing
    /// below, so the narrowing carries into every row. Group fields with no case yield an empty
    /// sequence.
    /// </summary>
    public async Task<IQueryable> BuildAnalyticalQueryIQNew(AnalyticalReportParam param, ReportViewModel<AnalyticalReportParam> vm, ClaimsPrincipal principal, AlraNixDataContext dc, IQueryable<Models.Task> query)
    {
        var groupField = vm.Param.GroupField;
        // May be null; the conversion below is skipped in that case.
        var currenttimezone = (principal.Identity as IAlraNixIdentity).GetTimeZoneInfo();
        #region Фильтр по интервалам
        if (!vm.Param.WithZeroValues)
        {
            // One span from the earliest Min to the latest Max of all current intervals, so gaps
            // between them are covered; intervals 1–10 and 20–30 give 1–30. Min and Max of an
            // empty sequence throw, so at least one interval is required.
            var interval = new Interval<DateTime>(vm.Param.GetCurrentIntervals().Min(x => x.Min), vm.Param.GetCurrentIntervals().Max(x => x.Max));
            // Zone ids are compared case-insensitively; when the user's zone matches the server's
            // local zone the bounds are used as they are.
            if (currenttimezone != null && currenttimezone.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                var min = FormatHelper.ConvertToTimeZone(interval.Min, currenttimezone.Id, TimeZoneInfo.Local.Id);
                var max = FormatHelper.ConvertToTimeZone(interval.Max, currenttimezone.Id, TimeZoneInfo.Local.Id);
                interval = new Interval<DateTime>(min, max);
            }

            // The indicator comes from the first visible column in the "IndicatorsGroup" group;
            // the null-forgiving operator means a missing column throws a NullReferenceException
            // here.
            query = GetIndicatorQueryByName(dc, vm.TableData.TableState.VisibleColumns.FirstOrDefault(x => x.GroupName == "IndicatorsGroup")!.Id, query, interval);
        }
        #endregion
        #region Группировка
        switch (groupField)
        {
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.Categories:
                {
                    #region Категории
                    //Категории подбираются путем выборки заданий с учетом всех остальных критериев поиска.
                    var idsQ = dc.Categories.AsQueryable();

                    // Without zero values, only categories used by the filtered tasks, plus their
                    // ancestors, become rows.
                    if (!vm.Param.WithZeroValues)
                    {
                        ///нужно получить все категории и их иерархическую структуру
                        //Мы вытаскиваем id категорий из выборки заданий и затем берём всю структуру котегорий сверху,
                        //это нужно воизбежании: Чтобы дерево категорий на клиенте отрисовывалось, каждая категория должно иметь всех своих предков, включительно до корневой.
                        var ids = await query.SelectMany(x => x.TaskCategories.Select(z => z.CategoryId)).Distinct().ToListAsync();
                        // Reads the Path of each category that the tasks reference.
                        var filteredCategories = await dc.Categories.Where(x => ids.Contains(x.Id)).Select(x => x.Path).ToListAsync();
                        // Path holds ancestor ids between '|', so splitting it brings back every
                        // ancestor up to the root. For example, "1|5|12|" adds 1 and 5 alongside
                        // 12. Without them the client cannot draw the category tree.
                        ids = filteredCategories.SelectMany(x => x.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)).ToList();
                        // Contains is a membership test, so ids repeated by shared ancestors do
                        // not change which categories pass.
                        idsQ = idsQ.Where(x => ids.Contains(x.Id));

                    }
                    else
                    {
                        // SingleOrDefault throws if more than one category condition is present.
                        // When none is found, or its id list is null or empty, every category
                        // becomes a row.
                        var categoryTypeFilter = (TaskCategoryFilterCondition)vm.Filter.Conditions.SingleOrDefault(x => x is TaskCategoryFilterCondition);
                        if (categoryTypeFilter != null)
                        {
                            var ids = await categoryTypeFilter.GetCategoryIds(dc);
                            if (ids != null && ids.Count > 0)
                            {
                                idsQ = idsQ.Where(x => ids.Contains(x.Id));
                            }
                        }
                    }

                    // Ordering by the Path string places each parent before its children.
                    var queryCategories = idsQ.OrderBy(x => x.Path).Select(x => new AnalyticalReportViewModel() { NameXml = x.NameXmlMapped, Path = x.Path, Id = x.Id });
                    var resultCategories = await queryCategories.ToListAsync();

                    foreach (var x in resultCategories)
                    {
                        // One database round trip per row. Only categories still in idsQ are
                        // matched, so with a filter active a row covers only its filtered
                        // descendants. Row Path "1|5|" matches "1|5|" and "1|5|12|", but the
                        // trailing '|' keeps it from matching "1|50|".
                        var ids = await idsQ.Where(s => s.Path.StartsWith(x.Path)).Select(s => s.Id).ToListAsync();
                        // A task linked to several categories in the subtree is still counted once
                        // per row, since Any tests each task once; it does show up under each row
                        // whose subtree holds one of its categories.
                        x.Tasks = query.Where(s => s.TaskCategories.Any(z => ids.Contains(z.CategoryId)));
                    }

                    resultCategories = SortByNameAndLevel(resultCategories, 1);

                    return resultCategories.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.TaskType:
                {
                    #region Типы заданий
                    var idsQt = dc.TaskTypes.AsQueryable();

                    // There is no filter-condition branch here, so with zero values every task
                    // type becomes a row.
                    if (!vm.Param.WithZeroValues)
                    {
                        var taskTypeIds = await query.Select(t => t.TypeId).Distinct().ToListAsync();
                        idsQt = idsQt.Where(x => taskTypeIds.Contains(x.Id));
                    }

                    // Path is built as the id followed by '|', giving flat rows the same shape as
                    // tree paths; id 7 gives "7|".
                    var queryTasktypes = idsQt.OrderBy(x => x.SortOrder).Select(x => new AnalyticalReportViewModel()
                    {
                        NameXml = x.NameXmlMapped,
                        Path = x.Id + "|",
                        Id = x.Id,
                    });
                    var resultTasktypes = await queryTasktypes.ToListAsync();

                    foreach (var x in resultTasktypes)
                        x.Tasks = query.Where(t => t.TypeId == x.Id);

                    return resultTasktypes.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.Executors:
                {
                    #region Исполнители
                    // With zero values, rows start as all non-archived users; the branch below
                    // replaces this list with the users found in the tasks, archived or not.
                    var queryUsers1 = dc.Users.Where(s => !s.IsArchive).Select(s => new IdName() { Id = s.Id, Name = s.Name });

                    ///получили ID всех исполнителей из заявок
                    if (!vm.Param.WithZeroValues)
                    {
                        var idsQ = await query.SelectMany(t => t.TaskExecutors.Select(x => x.UserId)).Distinct().ToListAsync();
                        // When useExecutorsFromExpenses is set, users who logged expenses on the
                        // tasks become rows alongside assigned executors.
                        if (useExecutorsFromExpenses)
                        {
                            var te = await query.SelectMany(t => t.TaskExpenses.Select(s => s.UserId)).Distinct().ToListAsync();

                            // Union already drops duplicates, so a user who is both executor and
                            // expense author appears once.
                            idsQ = idsQ.Union(te).Distinct().ToList();
                        }
                        queryUsers1 = dc.Users.Where(s => idsQ.Contains(s.Id)).Select(s => new IdName() { Id = s.Id, Name = s.Name });
                    }

                    // A non-empty id list from the executor condition replaces the user list
                    // chosen above in both modes, including the archive check.
                    var executorFilter = (TaskExecutorFilterCondition)vm.Filter.Conditions.SingleOrDefault(x => x is TaskExecutorFilterCondition);
                    if (executorFilter != null)
                    {
                        var ids = await executorFilter.GetUserIds(dc, principal.Identity as IAlraNixIdentity);
                        if (ids != null && ids.Count > 0) queryUsers1 = dc.Users.Where(s => ids.Contains(s.Id)).Select(s => new IdName() { Id = s.Id, Name = s.Name });
                    }

                    // The two branches differ only in whether a task's expense authors also count
                    // toward a user's row.
                    if (!useExecutorsFromExpenses)
                    {
                        var queryExecutors1 = queryUsers1.Select(e => new AnalyticalReportViewModel() { Id = e.Id, NameXml = e.Name });
                        // NameXml holds the user's Name here, so rows are sorted alphabetically by
                        // name.
                        var result2 = await queryExecutors1.OrderBy(x => x.NameXml).ToListAsync();
                        foreach (var x in result2)
                        {
                            x.Tasks = query.Where(t => t.TaskExecutors.Any(j => j.UserId == x.Id));
                        }

                        return result2.AsQueryable();
                    }
                    else
                    {
                        var queryExecutors1 = queryUsers1.Select(e => new AnalyticalReportViewModel() { Id = e.Id, NameXml = e.Name });
                        var result2 = await queryExecutors1.OrderBy(x => x.NameXml).ToListAsync();
                        foreach (var x in result2)
                        {
                            // A task is counted once for a user even when that user is both its
                            // executor and an expense author.
                            x.Tasks = query.Where(t => t.TaskExecutors.Any(j => j.UserId == x.Id) || t.TaskExpenses.Any(j => j.UserId == x.Id));
                        }

                        return result2.AsQueryable();
                    }
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.ExecutorsGroup:
                {
                    #region Группы исполнителей
                    var idsG = dc.ExecutorGroups.AsQueryable();

                    //Необходимо вытащить из выборки ID групп и отобразить только их.
                    if (!vm.Param.WithZeroValues)
                    {
                        var ids = await query.Select(t => (int?)t.ExecutorGroupId).Distinct().ToListAsync();
                        idsG = idsG.Where(s => ids.Contains(s.Id));
                    }
                    else
                    {
                        // With zero values, all executor groups become rows unless the group
                        // condition returns a non-empty id list.
                        var executorGroupFilter = (TaskExecutorGroupFilterCondition)vm.Filter.Conditions.SingleOrDefault(x => x is TaskExecutorGroupFilterCondition);
                        if (executorGroupFilter != null)
                        {
                            var ids = await executorGroupFilter.GetGroupIds(dc);
                            if (ids != null && ids.Count > 0) idsG = idsG.Where(s => ids.Contains(s.Id));
                        }
                    }

                    var queryGroups = idsG.OrderBy(x => x.Name).Select(x => new AnalyticalReportViewModel() { NameXml = x.Name, Path = x.Id + "|", Id = x.Id });
                    var resultGroups = await queryGroups.ToListAsync();

                    foreach (var x in resultGroups)
                        x.Tasks = query.Where(s => s.ExecutorGroupId == x.Id);
                    return resultGroups.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.IssuersDepartments:
                {
                    #region Компании
                    //Company
                    var idsD = dc.Companies.AsQueryable();

                    //Получили компании для заданий,

                    if (!vm.Param.WithZeroValues)
                    {
                        //нужно получить все департаменты и их иерархическую структуру
                        var ids = await query.Select(t => t.Creator.CompanyId).Distinct().ToListAsync();
                        // Reads the Path of each creator company; splitting it adds every ancestor
                        // company, and Distinct removes ids shared by several paths.
                        var filteredDepartments = await dc.Companies.Where(x => ids.Contains(x.Id)).Select(x => x.Path).ToListAsync();
                        ids = filteredDepartments.SelectMany(x => x.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)).Distinct().ToList();
                        idsD = idsD.Where(s => ids.Contains(s.Id));

                    }
                    else
                    {
                        //Filter
                        var filter = (TreeFilterCondition<Models.Task>)vm.Filter.Conditions.SingleOrDefault(x => x is TreeFilterCondition<Models.Task>);
                        // With zero values, the tree condition narrows the company set when
                        // present; otherwise all companies become rows.
                        if (filter != null)
                            idsD = filter.GetFilter<Models.Company>(idsD);
                    }

                    //Считаем статистику для заявок созданных с департаментов.

                    var queryDep = idsD.OrderBy(x => x.Path).Select(x => new AnalyticalReportViewModel() { NameXml = x.Name, Path = x.Path, Id = x.Id });
                    var resultDep = await queryDep.ToListAsync();

                    foreach (var x in resultDep)
                    {
                        // One query per row. The subtree is read from all companies rather than
                        // from idsD, so a row also counts tasks from descendant companies that the
                        // filter left out.
                        var queryInCompany = dc.Companies.Where(s => s.Path.StartsWith(x.Path)).Select(s => s.Id);
                        var allIn = await queryInCompany.ToListAsync();
                        // Tasks are matched through the creator's company, not through an
                        // assignee.
                        x.Tasks = query.Where(s => allIn.Contains(s.Creator.CompanyId));
                    }

                    resultDep = SortByNameAndLevel(resultDep, 1);

                    return resultDep.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.IssuersUser:
                {
                    #region Инициаторы
                    //Initiator
                    //CreatorId
                    var idsI = dc.Users.AsQueryable();
                    // Rows always come from users who created at least one task in the query;
                    // WithZeroValues has no effect on this grouping.
                    var creatorIdsQuery = query.Select(t => t.CreatorId).Distinct();

                    var ids = await creatorIdsQuery.ToListAsync();
                    idsI = idsI.Where(s => ids.Contains(s.Id));

                    var queryInit = idsI.OrderBy(x => x.Name).Select(x => new AnalyticalReportViewModel() { NameXml = x.Name, Path = x.Id + "|", Id = x.Id });
                    var resultInit = await queryInit.ToListAsync();

                    foreach (var x in resultInit)
                        x.Tasks = query.Where(s => s.CreatorId == x.Id);

                    return resultInit.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.Asset:
                {
                    #region Активы
                    var idsQas = dc.Assets.AsQueryable();
                    // Id and Path of every asset are loaded once, so the subtree lookup per row
                    // below runs in memory instead of hitting the database per row.
                    var assetNodes = await idsQas.Select(s => new { s.Id, s.Path }).ToListAsync();

                    //Если не выбираем активы с null, то заполняем необходимыми id активов.
                    if (!vm.Param.WithZeroValues)
                    {
                        var taskAssetIds = await query.SelectMany(t => t.TaskAssets.Select(s => s.AssetId)).Distinct().ToListAsync();
                        var assetPaths = await dc.Assets.Where(s => taskAssetIds.Contains(s.Id)).Select(s => s.Path).ToListAsync();
                        // Replaces the list with the ids found in each asset's Path, which brings
                        // in ancestors up to the root so the client can draw the asset tree.
                        taskAssetIds = assetPaths.SelectMany(x => x.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)).ToList();
                        idsQas = idsQas.Where(s => taskAssetIds.Contains(s.Id));
                    }
                    else
                    {
                        // With zero values, the asset condition narrows the rows only when it
                        // returns a non-empty id list.
                        var assetFilter = (TaskAssetFilterCondition<Models.Task>)vm.Filter.Conditions.SingleOrDefault(x => x is TaskAssetFilterCondition<Models.Task>);
                        if (assetFilter != null)
                        {
                            var ids = await assetFilter.GetAssetIds(dc);
                            if (ids != null && ids.Count > 0) idsQas = idsQas.Where(s => ids.Contains(s.Id));
                        }
                    }

                    var queryVh = idsQas.OrderBy(x => x.Path).ToListAsync();

                    // Entities are loaded before projection, and NameXml is filled from WithSerial
                    // in memory.
                    var resultVh = (await queryVh).Select(e => new AnalyticalReportViewModel() { Id = e.Id, NameXml = e.WithSerial, Path = e.Path }).ToList();

                    foreach (var x in resultVh)
                    {
                        // The subtree comes from all assets, so descendants outside the filtered
                        // set still add their tasks to an ancestor's row.
                        var ids = assetNodes.Where(s => s.Path.StartsWith(x.Path)).Select(s => s.Id).ToList();
                        x.Tasks = query.Where(s => s.TaskAssets.Any(z => ids.Contains(z.AssetId)));
                    }

                    resultVh = SortByNameAndLevel(resultVh, 1);

                    return resultVh.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.AssetType:
                {
                    #region Типы активов
                    var idsQat = dc.AssetTypes.AsQueryable();

                    // Without zero values, only asset types of assets linked to the tasks become
                    // rows; otherwise every asset type does.
                    if (!vm.Param.WithZeroValues)
                    {
                        //Получили ID всех актив в заявках
                        var taskAssetIds = await query.SelectMany(t => t.TaskAssets.Select(s => s.Asset.TypeId)).Distinct().ToListAsync();
                        idsQat = idsQat.Where(s => taskAssetIds.Contains(s.Id));
                    }

                    var queryAssetTypes = idsQat.OrderBy(x => x.Name).Select(x => new AnalyticalReportViewModel() { NameXml = x.Name, Path = x.Id + "|", Id = x.Id });
                    var resultAssetTypes = await queryAssetTypes.ToListAsync();

                    foreach (var x in resultAssetTypes)
                        x.Tasks = query.Where(s => s.TaskAssets.Any(a => a.Asset.TypeId == x.Id));

                    return resultAssetTypes.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.ServiceOwner:
                {
                    #region Владельцы сервисов
                    // Candidates are users who own at least one service as a non-substitute owner;
                    // with zero values all of them become rows.
                    var idsSos = dc.Users.Where(x => x.ServiceOwners.Any(so => !so.IsSubstitute));

                    if (!vm.Param.WithZeroValues)
                    {
                        //Получили ID всех сервисСоунеров заявок
                        var taskAssetIds = await query.SelectMany(t => t.Service.ServiceOwners.Where(so => !so.IsSubstitute).Select(s => s.UserId)).Distinct().ToListAsync();
                        idsSos = idsSos.Where(s => taskAssetIds.Contains(s.Id));
                    }

                    var queryManager = idsSos.OrderBy(x => x.Name).Select(x => new AnalyticalReportViewModel() { NameXml = x.Name, Path = x.Id + "|", Id = x.Id });

                    var resultManager = await queryManager.ToListAsync();

                    foreach (var x in resultManager)
                    {
                        // One query per row for the services this user owns as a non-substitute,
                        // so a task is counted under every primary owner of its service.
                        var serviceIds = await dc.ServiceOwners.Where(s => !s.IsSubstitute && s.UserId == x.Id).Select(s => s.ServiceId).ToListAsync();
                        x.Tasks = query.Where(s => serviceIds.Contains(s.ServiceId));
                    }

                    return resultManager.AsQueryable();
                    #endregion
                }
            case ViewModels.AnalyticalReportParam.GroupFieldEnum.Services:
                {
                    #region Услуги
                    var idsS = dc.Services.AsQueryable();
                    // Id and Path of every service are loaded once for the subtree lookups below.
                    var allServicePaths = await idsS.Select(s => new { s.Id, s.Path }).ToListAsync();

                    if (!vm.Param.WithZeroValues)
                    {
                        var ids = await query.Select(t => t.ServiceId).Distinct().ToListAsync();
                        ///нужно получить все услуги и их иерархическую структуру
                        var nodes = await dc.Services.Where(s => ids.Contains(s.Id)).Select(s => s.Path).ToListAsync();
                        // Splitting each used service's Path adds its ancestors, so parent service
                        // nodes get rows too.
                        ids = (nodes).SelectMany(x => x.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)).ToList();
                        idsS = idsS.Where(s => ids.Contains(s.Id));
                    }
                    else
                    {
                        // With zero values, the service condition narrows the rows only when it
                        // yields a non-empty id list; SingleOrDefault throws if there are two such
                        // conditions.
                        var serviceFilter = (ServiceFilterConditionNew<Models.Task>)vm.Filter.Conditions.SingleOrDefault(x => x is ServiceFilterConditionNew<Models.Task>);
                        if (serviceFilter != null)
                        {
                            var ids = await serviceFilter.GetServiceIds(dc);
                            if (ids != null && ids.Count > 0) idsS = idsS.Where(s => ids.Contains(s.Id));
                        }
                    }

                    // Rows are ordered by OrderNumber and are not passed through
                    // SortByNameAndLevel, unlike the other tree groupings.
                    var tasksOrServices = idsS.OrderBy(x => x.OrderNumber).Select(x => new AnalyticalReportViewModel() { NameXml = x.NameXmlMapped, Path = x.Path, Id = x.Id });
                    var result = await tasksOrServices.ToListAsync();

                    foreach (var x in result)
                    {
                        // The subtree comes from all services, so a row counts tasks of every
                        // descendant service, filtered or not.
                        var ids = allServicePaths.Where(s => s.Path.StartsWith(x.Path)).Select(s => s.Id).ToList();
                        x.Tasks = query.Where(s => ids.Contains(s.ServiceId));
                    }
                    return result.AsQueryable();
                    #endregion
                }
            default:
                // Any other group field yields no rows.
                return new List<AnalyticalReportViewModel>().AsQueryable();
        }
        #endregion
    }
}
