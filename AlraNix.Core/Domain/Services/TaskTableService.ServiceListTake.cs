/*
 * Builds one page of a user's services as select-list options for the standard task list, reading
 * from the data context inside a read-committed transaction. The user's active service links are
 * loaded into memory once, and ancestor services named in their paths are added to them. The
 * options are appended in this order: elected services, a "not archived" entry, the page of
 * services ordered by OrderNumber, and, on the last page only, an "all services" entry. A running
 * index shared by every appended option numbers them across pages. The view model also reports
 * whether this is the last page and which element the caller should remove.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Next services for current parent service in standart tasks list
        /// </summary>
        /// <param name="serviceId">Selected service id</param>
        /// <param name="userId">User id for whom we select</param>
        /// <param name="isElect">Put elected services first</param>
        private static TaskServiceListTakeViewModel GetServicesTake(int serviceId, int userId, bool isElect, bool tariffHasTypes = true, int skipEl = 0)
        {
            // isLastElement stays false unless fewer than a full page of services remains after
            // the skip.
            var takeViewModel = new TaskServiceListTakeViewModel { isLastElement = false };
            var result = new List<Mvc.Infrastructure.ActionSelectListItem>();
            // skipEl is a page number, so skipEl 2 skips two full pages of services.
            int skip = skipEl * TAKE_CHOSEN_SERVICE;
            int takeItems = TAKE_CHOSEN_SERVICE;

            using (var dc = new AlraNixDataContext())
            {
                dc.Database.GetDbConnection().Open();

                using (var transaction = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    var ssQuery = dc.ServiceUserViews
                        .Where(su => su.UserId == userId
                                     && !su.IsArchive
                                     && !su.ServiceIsArchive
                                     && !su.IsDeleted);

                    // When the tariff has no task types, only services linked to a standard task
                    // type with a null or empty controller name are kept.
                    if (!tariffHasTypes)
                    {
                        ssQuery = ssQuery.Where(x => x.Service.ServiceTaskTypes.Any(stt => stt.TaskType.IsStandart && (stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")));
                    }

                    int allowServicesSubServiceCount = ssQuery.Where(s => s.Service.ParentId.HasValue).Count();
                    int allowRootServicesCount = ssQuery.Count();

                    // HasChild is a subquery that checks whether any service names this one as its
                    // parent.
                    var allAllowServices = ssQuery.Select(x => new
                    {
                        Id = x.ServiceId,
                        x.Service.NameXml,
                        x.Service.Path,
                        OrderNumber = x.Service.OrderNumber,
                        HasChild = dc.Services.Any(s => s.ParentId == x.ServiceId),
                        ParentId = x.Service.ParentId,
                        FullName = x.Service.GetFullNameForTaskList(),
                        SortOrder = x.SortOrder
                    }).ToList();

                    int allServicesCount = allAllowServices.Count();
                    // Elected services are those with SortOrder above zero; a null SortOrder is
                    // not counted.
                    int electedServicesCount = allAllowServices.Where(x => x.SortOrder > 0).OrderBy(x => x.SortOrder).Count();

                    // The 1-based option index starts after all earlier pages and after the
                    // elected block, so numbering continues across pages.
                    int array_index = skip + electedServicesCount + 1;

                    int startByIndex = allServicesCount - skip;
                    bool removeFirstElement = startByIndex < takeItems;
                    if (removeFirstElement)
                    {
                        takeViewModel.isLastElement = true;
                        takeItems = takeItems + startByIndex;
                    }

                    // Path holds '|'-separated ids, so "|3|7|" yields 3 and 7. Empty segments are
                    // dropped, and a non-numeric segment makes Convert.ToInt32 throw.
                    int[] subSrvPath = allAllowServices.SelectMany(x => x.Path.Split('|')).Distinct().Where(s => s != string.Empty).Select(s => Convert.ToInt32(s)).ToArray();
                    int[] notAccessRootServiceIds = subSrvPath.Where(x => !allAllowServices.Select(s => s.Id).Contains(x)).ToArray();
                    if (notAccessRootServiceIds.Any())
                    {
                        // Ancestors the user has no link to are added with HasChild forced to
                        // true. Their SortOrder comes from this user's election of them, if any,
                        // so they can appear in the elected block.
                        allAllowServices.AddRange(dc.Services.Where(s => notAccessRootServiceIds.Contains(s.Id)).Select(x => new { x.Id, x.NameXml, x.Path, OrderNumber = x.OrderNumber, HasChild = true, ParentId = x.ParentId, FullName = x.GetFullNameForTaskList(), SortOrder = x.ServiceElecteds.Any(se => se.UserId == userId) ? (int?)x.ServiceElecteds.First(se => se.UserId == userId).SortOrder : null }));
                    }

                    if (isElect)
                    {
                        // The elected block is rebuilt on every page and marked with issort.
                        foreach (var s in allAllowServices.Where(x => x.SortOrder > 0).OrderBy(x => x.SortOrder).ToArray())
                        {
                            result.Add(new Mvc.Infrastructure.ActionSelectListItem
                            {
                                OptionAttributes = new { haschild = s.HasChild, index = array_index, path = s.Path, issort = "True" },
                                Text = WebUtility.HtmlDecode(s.FullName),
                                Selected = s.Id == serviceId,
                                Value = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            });
                            array_index++;
                        }
                        // Value "0" is the "all non-archived services" choice, selected when
                        // serviceId is 0.
                        result.Add(new Mvc.Infrastructure.ActionSelectListItem()
                        {
                            Selected = serviceId == 0,
                            Text = ResourceHelper.GeneralResource("Task.AllServicesNotArchived"),
                            Value = "0",
                            OptionAttributes = new { haschild = false, index = array_index },
                        });
                        array_index++;
                    }


                    Action<int> action = null;

                    // The lambda captures result and array_index, so each call appends one option
                    // and numbers it after the previous one.
                    action = id =>
                    {
                        var s = allAllowServices.First(x => x.Id == id);
                        result.Add(new Mvc.Infrastructure.ActionSelectListItem
                        {
                            OptionAttributes = new { haschild = s.HasChild, index = array_index, path = s.Path },
                            Text = WebUtility.HtmlDecode(s.FullName),
                            Selected = s.Id == serviceId,
                            Value = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                        array_index++;
                    };

                    allAllowServices
                        .OrderBy(x => x.OrderNumber)
                        .Skip(skip)
                        .Take(takeItems)
                        .ForEach(s => action(s.Id));

                    // Finds the first service whose last path segment equals serviceId, compared
                    // as text.
                    var removeElementByServiceId = allAllowServices.FirstOrDefault(x => x.Path.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() == serviceId.ToString());
                    if (removeElementByServiceId != null)
                    {
                        // Applies only when skip is exactly one page and the match sits at or
                        // after that point in OrderNumber order. It is removed after the options
                        // were built, so the returned list still contains it.
                        if (allAllowServices.OrderBy(s => s.OrderNumber).ToList().IndexOf(removeElementByServiceId) + 1 >= skip && skip == TAKE_CHOSEN_SERVICE)
                        {
                            takeViewModel.removeElementId = removeElementByServiceId.Id;
                            allAllowServices.Remove(removeElementByServiceId);
                        }
                    }
                    else
                    {
                        // With no match, serviceId -1 (the "all services" choice) is passed back
                        // as the element to remove.
                        if (serviceId == -1)
                        {
                            takeViewModel.removeElementId = serviceId;
                        }
                    }

                    // The "all services" entry is added only on the last page, and only when at
                    // least one service remained after the skip. array_index is not advanced for
                    // it.
                    if (removeFirstElement && startByIndex > 0)
                    {
                        result.Add(new Mvc.Infrastructure.ActionSelectListItem()
                        {
                            OptionAttributes = new { haschild = false, index = array_index },
                            Text = ResourceHelper.GeneralResource("Task.AllServices"),
                            Selected = (serviceId == -1),
                            Value = "-1",
                        });
                    }
                    takeViewModel.Services = result;
                }
            }
            // The transaction is disposed without a commit; the method only reads data.
            return takeViewModel;
        }
    }
}
