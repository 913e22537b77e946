/*
 * Builds the service drop-down for a user's task list and then prunes that user's ServiceElecteds
 * rows to match it. Allowed services are read from ServiceUserViews, and any ancestor services
 * named in their Path are added so the hierarchy can be drawn. The list is assembled in order:
 * elected entries by SortOrder, the "not archived" item with value 0, the first services by
 * OrderNumber up to the limit, then possibly the chosen service or an "all services" item with
 * value -1. Elected rows whose service id is absent from those values are deleted, and the
 * SortOrder of the user's later rows is shifted down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using LinqKit;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure;


namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Returns a model whose Services list uses Value strings that are service ids, or "0" and
        /// "-1" for the aggregate items. When tariffHasTypes is false, only services with a
        /// standard task type and an empty or null ControllerName count as allowed.
        /// </summary>
        private static TaskServiceListViewModel GetServices(Service service, int userId, bool tariffHasTypes = true)
        {
            TaskServiceListViewModel model = new TaskServiceListViewModel
            {
                Service = service,
                IsLastElement = false
            };
            int serviceId = service.Id;
            // Serves both as the number of hierarchy items taken and as the threshold for
            // IsLastElement and the "all services" item.
            var TAKE_SERVICES_COUNT = TAKE_CHOSEN_SERVICE;

            using (var dc = new AlraNixDataContext())
            {
                dc.Database.GetDbConnection().Open();
                using (var transaction = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // The whole Services table is loaded so that parent lookup and HasChild can be
                    // computed in memory for each allowed id.
                    var services = dc.Services.ToList();
                    var allAllowServices = dc.ServiceUserViews.Where(su => su.UserId == userId && !su.IsArchive && !su.ServiceIsArchive && !su.IsDeleted);

                    if (!tariffHasTypes)
                    {
                        allAllowServices = allAllowServices.Where(x => x.Service.ServiceTaskTypes.Any(stt => stt.TaskType.IsStandart && (stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")));
                    }
                    var serviceElected = dc.ServiceElecteds
                        .Where(s => s.UserId == userId)
                        .Select(s => new { ServiceId = s.ServiceId, SortOrder = s.SortOrder }).ToList();

                    var allAllowServiceIds = allAllowServices.Select(s => s.ServiceId).ToList();

                    // HasChild is true when any loaded service has this id as ParentId. SortOrder
                    // comes from the user's elected rows, and a positive value places the item in
                    // the front block.
                    var allAllowServicesWithParents = allAllowServiceIds.Select(s => new { ServiceId = s, Service = services.FirstOrDefault(x => x.Id == s) })
                        .Select(x => new
                        {
                            Id = x.ServiceId,
                            NameXml = x.Service.NameXml,
                            Path = x.Service.Path,
                            OrderNumber = x.Service.OrderNumber,
                            HasChild = services.Any(s => s.ParentId == x.ServiceId),
                            ParentId = x.Service.ParentId,
                            FullName = x.Service.GetFullNameForTaskList(),
                            SortOrder = (int?)serviceElected.Where(s => s.ServiceId == x.ServiceId).Select(s => s.SortOrder).FirstOrDefault()
                        }).ToList();

                    // Path is split on '|' and empty pieces are dropped, so "|3|7|" yields ids 3
                    // and 7. A piece that is not an integer makes Convert.ToInt32 throw.
                    int[] parentServiceIds = allAllowServicesWithParents.SelectMany(x => x.Path.Split('|')).Distinct().Where(s => s != string.Empty).Select(s => Convert.ToInt32(s)).ToArray();
                    // Ancestors the user has no access to are still needed for the tree. They are
                    // loaded below with HasChild forced to true.
                    int[] notAccessRootServiceIds = parentServiceIds.Where(id => allAllowServicesWithParents.All(s => s.Id != id)).ToArray();

                    // Idx records each item's position in the final list, so it is incremented
                    // after every added item.
                    int array_index = 0;

                    if (notAccessRootServiceIds.Any())
                    {
                        allAllowServicesWithParents.AddRange(dc.Services.Where(s => notAccessRootServiceIds.Contains(s.Id))
                            .Select(x => new
                            {
                                Id = x.Id,
                                NameXml = x.NameXml,
                                Path = x.Path,
                                OrderNumber = x.OrderNumber,
                                HasChild = true,
                                ParentId = x.ParentId,
                                FullName = x.GetFullNameForTaskList(),
                                SortOrder = x.ServiceElecteds.Any(se => se.UserId == userId) ? x.ServiceElecteds.First(se => se.UserId == userId).SortOrder : (int?)null
                            }));
                    }

                    List<ActionSelectListItem> result = new List<ActionSelectListItem>();

                    // Elected entries go first, expanded, with the full name from
                    // GetFullNameForTaskList rather than the indented short name.
                    foreach (var item in allAllowServicesWithParents.Where(x => x.SortOrder != null && x.SortOrder > 0).OrderBy(x => x.SortOrder).ToArray())
                    {
                        result.Add(new ActionSelectListItem
                        {
                            OptionAttributes = new { Is_child = item.HasChild, Path = item.Path, Idx = array_index, Expanded = "True" },
                            Text = WebUtility.HtmlDecode(item.FullName),
                            Selected = item.Id == serviceId,
                            Value = item.Id.ToString(CultureInfo.InvariantCulture)
                        });
                        ++array_index;
                    }

                    // Counts allowed services plus added ancestors. It is compared with the limit
                    // for IsLastElement and for both "all services" items.
                    var tmp = allAllowServicesWithParents.Count();

                    model.IsLastElement = allAllowServicesWithParents.Count() < TAKE_SERVICES_COUNT;

                    result.Add(new ActionSelectListItem()
                    {
                        Selected = serviceId == 0,
                        Text = ResourceHelper.GeneralResource("Task.AllServicesNotArchived"),
                        Value = "0",
                        OptionAttributes = new { Is_child = false, Idx = array_index }
                    });
                    ++array_index;
                    Action<int> processChildren = null;
                    // Adds one indented hierarchy item. The elected copy above already carries the
                    // selection, so an elected service is not marked Selected here, and its
                    // Expanded stays null instead of "False".
                    processChildren = sId =>
                    {
                        // Формируем текст с пробелами для иерархии
                        var currentElement = allAllowServicesWithParents.First(x => x.Id == sId);
                        StringBuilder sb = new StringBuilder();
                        // One indent group is added per '|' beyond the first. "|3|7|" has three
                        // pipes, so i runs 1 and 2 and gives two groups. HtmlDecode later turns
                        // each &nbsp; into a non-breaking space.
                        for (int i = 1; i < currentElement.Path.Count(c => c == '|'); i++)
                        {
                            sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                        }

                        // Добавляем текущий элемент в результат
                        result.Add(new ActionSelectListItem
                        {
                            OptionAttributes = new
                            {
                                Is_child = currentElement.HasChild,
                                Path = currentElement.Path,
                                Idx = array_index,
                                Expanded = currentElement.SortOrder != null && currentElement.SortOrder > 0 ? null : "False"
                            },
                            Text = WebUtility.HtmlDecode(sb?.ToString() + FormatHelper.RemoveTags(LINQHelper.GetCurrentLanguageText(currentElement.NameXml))),
                            Selected = currentElement.Id == serviceId && !(currentElement.SortOrder > 0),
                            Value = currentElement.Id.ToString(CultureInfo.InvariantCulture)
                        });
                        ++array_index;
                    };
                    // Only the first TAKE_SERVICES_COUNT services by OrderNumber are drawn, so a
                    // chosen service further down would be missing without the step below.
                    allAllowServicesWithParents.OrderBy(s => s.OrderNumber).Take(TAKE_SERVICES_COUNT).ForEach(x => processChildren(x.Id));


                    var rootElements = allAllowServicesWithParents.OrderBy(s => s.OrderNumber).ToList();
                    // This is the chosen service's 1-based position by OrderNumber, or its own
                    // OrderNumber if it is not in the list. With a limit of 20 and the service at
                    // position 23, the value exceeds the limit and the service is appended after
                    // the truncated list.
                    int? elevatedIndex = rootElements.FirstOrDefault(s => s.Id == serviceId) != null ? rootElements.ToList().IndexOf(allAllowServicesWithParents.FirstOrDefault(s => s.Id == serviceId)) + 1 : service.OrderNumber;
                    if (elevatedIndex > TAKE_CHOSEN_SERVICE)
                    {
                        var chosenService = allAllowServicesWithParents.FirstOrDefault(x => x.Id == service.Id);
                        if (chosenService != null)
                        {
                            result.Add(new ActionSelectListItem
                            {
                                OptionAttributes = new { Is_child = chosenService.HasChild, Path = chosenService.Path, Idx = array_index, Expanded = chosenService.SortOrder != null && chosenService.SortOrder > 0 ? null : "False" },
                                Text = WebUtility.HtmlDecode(FormatHelper.RemoveTags(LINQHelper.GetCurrentLanguageText(chosenService.NameXml))),
                                Selected = chosenService.Id == serviceId && !(chosenService.SortOrder > 0),
                                Value = chosenService.Id.ToString(CultureInfo.InvariantCulture)
                            });
                            ++array_index;
                        }
                    }
                    else
                    if (service.Id == -1 && tmp > TAKE_SERVICES_COUNT)
                    {
                        result.Add(new ActionSelectListItem()
                        {
                            OptionAttributes = new { Is_child = false, Idx = array_index },
                            Text = ResourceHelper.GeneralResource("Task.AllServices"),
                            Selected = serviceId == -1,
                            Value = "-1"
                        });

                    }


                    // A list shorter than the limit always ends with the "all services" item. At
                    // exactly the limit, neither branch adds it.
                    if (tmp < TAKE_SERVICES_COUNT)
                    {
                        result.Add(new ActionSelectListItem()
                        {
                            OptionAttributes = new { Is_child = false, Idx = array_index },
                            Text = ResourceHelper.GeneralResource("Task.AllServices"),
                            Selected = serviceId == -1,
                            Value = "-1"
                        });
                    }


                    model.Services = result;
                }


                // This runs after the transaction block. It matches on string Value, so any
                // elected row whose service id did not make it into the list is removed.
                var servicesDel = dc.ServiceElecteds.Where(s => s.UserId == userId && !model.Services.Select(alls => alls.Value).Contains(s.ServiceId.ToString()));
                if (servicesDel.Any())
                {
                    foreach (var servdel in servicesDel)
                    {
                        // Closes the gap left by each removed row. Removing order 2 from 1,2,3,4
                        // turns 3 and 4 into 2 and 3.
                        var services = dc.ServiceElecteds.Where(s => s.UserId == userId && s.SortOrder > servdel.SortOrder);

                        foreach (var s in services)
                        {
                            --s.SortOrder;
                        }
                    }

                    dc.ServiceElecteds.RemoveRange(servicesDel);
                    // Saves the SortOrder decrements and the removals together.
                    dc.SubmitChanges();
                }

                return model;
            }
        }
    }
}
