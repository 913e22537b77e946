/*
 * Builds the option list for a searchable service picker for one user, returning it with a flag
 * that says whether the list fits in one page. Inside one read-committed transaction it narrows
 * the user's non-archived, non-deleted services, optionally matches them against search text, and
 * projects them once into an in-memory list that every later step reuses. Without search text it
 * emits pinned services first, then an "all not archived" entry, then the first page ordered by
 * OrderNumber, and then the chosen service and an "all services" entry where needed. With search
 * text it emits the matches and then their direct children.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Net.Mail;
using System.Text;
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure;
using LinqKit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Services;

public partial class TaskTableService : ITaskTableService
{
	private static TaskServiceListTakeViewModel GetListSearchService(int serviceId, int userId, string searchText, bool tariffHasTypes = true)
	{
		var serviceModel = new TaskServiceListTakeViewModel
		{
			isLastElement = false
		};
		var result = new List<ActionSelectListItem>();
		using (var dc = new AlraNixDataContext())
		{
			// Opening the connection by hand keeps one connection open for all the queries that
			// run inside the transaction below.
			dc.Database.GetDbConnection().Open();
			using (var dtx = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				// фильтруем сервисы, которые могут быть доступны для создания
				// 1. должна быть услуга с подтипом
				// 2. сервис не должен быть в архиве
				var services = dc.ServiceUserViews
					.Where(su => su.UserId == userId && !su.IsArchive && !su.ServiceIsArchive && !su.IsDeleted);
				
				// When the tariff has no task types, only services linked to a standard task type
				// with no controller name are offered.
				if(!tariffHasTypes)
				{
					services = services.Where(x => x.Service.ServiceTaskTypes.Any(stt => stt.TaskType.IsStandart && (stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")));
				}
				
				string _searchText = searchText?.ToLower().Trim();

				// The test uses the raw text, so whitespace-only input counts as a search; its
				// trimmed form is empty and matches every name.
				bool searchTextIsEmpty = string.IsNullOrEmpty(searchText);
				// Matching runs in two stages: the database narrows on the stored name, then each
				// candidate's current-language text is checked again in memory; only the paths of
				// the hits are kept.
				var allPath = (searchTextIsEmpty
					? new List<string>()
					: dc.Services.Where(s => Convert.ToString(s.NameXmlMapped).ToLower().Contains(_searchText))
						.Select(s => new { Path = s.Path, NameXml = s.NameXmlMapped }).ToList()
						.Where(s => LINQHelper.GetCurrentLanguageText(s.NameXml).ToLower().Contains(_searchText))
						.Select(s => s.Path).ToList());
				// Materialised once so the later counting, sorting and child lookups run in memory
				// on the same rows.
				var services0 = services
						.Where(x => !x.Service.IsArchive)
						.Select(x => new
						{
							Id = x.ServiceId,
							NameXml = x.Service.NameXml,
							Path = x.Service.Path,
							Name = x.Service.Name,
							OrderNumber = x.Service.OrderNumber,
							HasChild = dc.Services.Any(s => s.ParentId == x.ServiceId),
							ParentId = x.Service.ParentId,
							FullName = x.Service.GetFullNameForTaskList(),
							BreadCrumbs = x.Service.BreadCrumbs,
							SortOrder = x.SortOrder
						})
						.ToList();
				
				// A service stays if its own name matches, or if its Path is a prefix of any
				// matched Path, which includes each matched service itself.
				var servicesAll = (searchTextIsEmpty
						? services0
						: services0.Where(s =>
							s.Name.ToLower().Contains(_searchText) ||
							allPath.Any(p => p.StartsWith(s.Path))))
					;
				
				var services2 = searchTextIsEmpty
							? servicesAll.OrderBy(o => o.OrderNumber).Take(TAKE_CHOSEN_SERVICE)
							: servicesAll.OrderBy(o => o.OrderNumber);
				
				var services3 = services2;
				
				// сервисы с SortOrder > 0 выводятся первыми по возрастанию SortOrder
				var servicesWithSortOrder = services0
					.Where(x => x.SortOrder != null && x.SortOrder > 0)
					.OrderBy(x => x.SortOrder)
					.ToArray();
				// With search text the list is not capped, so it can hold TAKE_CHOSEN_SERVICE or
				// more entries and the flag is then false.
				serviceModel.isLastElement = services3.Count() < TAKE_CHOSEN_SERVICE;
				// While searching, levels start after the pinned services; for example, two pinned
				// services make the first free level 2.
				var counter = searchTextIsEmpty ? 0 : servicesWithSortOrder.Length;
				
				if (searchTextIsEmpty)
				{
					foreach (var s in servicesWithSortOrder)
					{
						result.Add(new ActionSelectListItem
						{
							OptionAttributes = new
							{
								data_hasChild = s.HasChild,
								data_path = s.Path,
								data_level = counter,
								data_collapse = "True",
								data_breadcrumbs = s.BreadCrumbs
							},
							Text = WebUtility.HtmlDecode(s.FullName),
							Selected = false,
							Value = s.Id.ToString(CultureInfo.InvariantCulture)
						});
						counter++;
					}
					result.Add(new ActionSelectListItem
					{
						Selected = false,
						Text = ResourceHelper.GeneralResource("Task.AllServicesNotArchived"),
						Value = "0",
						OptionAttributes = new
						{
							data_hasChild = false,
							data_level = counter
						}
					});
				}

				// The "0" entry has been added only when there is no search text, so this adds it
				// exactly once while searching.
				if (result.All(s => s.Value != "0"))
				{
					result.Add(new ActionSelectListItem
					{
						Selected = false,
						Text = ResourceHelper.GeneralResource("Task.AllServicesNotArchived"),
						Value = "0",
						OptionAttributes = new
						{
							data_hasChild = false,
							data_level = counter
						}
					});
				}

				foreach (var servicesGroup in services3)
				{
					var prefixBuilder = new StringBuilder();
					
					// Indent depth is the number of '|' in Path minus one; a path with three '|'
					// gets two indents of four non-breaking spaces.
					var level = servicesGroup.Path.Count(c => c == '|') - 1;
					for (int i = 0; i < level; i++)
						prefixBuilder.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
					
					// While searching, a service with an OrderNumber takes pinned count plus
					// OrderNumber (2 pinned and OrderNumber 7 give level 9); without search text
					// each entry simply takes the next number.
					counter = searchTextIsEmpty ? counter + 1 : servicesGroup.OrderNumber != null ? servicesWithSortOrder.Length + servicesGroup.OrderNumber.Value : counter + 1;
					result.Add(new ActionSelectListItem
					{
						OptionAttributes = new
						{
							data_hasChild = servicesGroup.HasChild,
							data_path = servicesGroup.Path,
							data_level = counter,
							data_collapse = servicesGroup.SortOrder is null or <= 0 ? "False" : null,
							data_breadcrumbs = servicesGroup.BreadCrumbs
						},
						Text = WebUtility.HtmlDecode($"{prefixBuilder}{LINQHelper.GetCurrentLanguageText(servicesGroup.NameXml).RemoveTags()}"),
						Value = servicesGroup.Id.ToString(CultureInfo.InvariantCulture)
					});
					if (!searchTextIsEmpty)
						counter++;
				}
				if (!searchTextIsEmpty)
				{
					var serviceWithChild = services3.Where(s => s.HasChild);
					foreach (var parent in serviceWithChild)
					{
						// Only direct children that are in the user's list and not yet listed are
						// added, with their OrderNumber as level.
						foreach (var ch in services0.Where(x => x.ParentId == parent.Id))
						{
							if (!result.Any(s => s.Value == ch.Id.ToString(CultureInfo.InvariantCulture)))
							{
								var prefixBuilder = new StringBuilder();
								for (int i = 0; i < ch.Path.Count(c => c == '|') - 1; i++)
									prefixBuilder.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
								result.Add(new ActionSelectListItem
								{
									OptionAttributes = new
									{
										data_hasChild = ch.HasChild,
										data_path = ch.Path,
										data_level = ch.OrderNumber,
										data_collapse = ch.SortOrder is null or <= 0 ? "False" : null,
										data_breadcrumbs = ch.BreadCrumbs
									},
									Text = WebUtility.HtmlDecode($"{prefixBuilder}{LINQHelper.GetCurrentLanguageText(ch.NameXml).RemoveTags()}"),
									Value = ch.Id.ToString(CultureInfo.InvariantCulture)
								});
							}
						}
					}
				}

				if (searchTextIsEmpty)
				{
					Service service;
					if (serviceId <= 0) // если сервис в -1 (все услуги), то вытаскиваем "пустой" сервис, т.к. filter = "" и будет первая страница общего списка
						service = new Service{ Id = serviceId};
					else
						service = dc.Services.First(s => s.Id == serviceId);
					// A chosen service beyond the first page is appended so it still shows; it is
					// selected only when it has no positive SortOrder.
					if (service.OrderNumber > TAKE_CHOSEN_SERVICE && servicesAll.Any(a => a.Id == service.Id))
					{
						// Only reached when the chosen service is among this user's available
						// services.
						var x = servicesAll.First(x => x.Id == service.Id);
						result.Add(new ActionSelectListItem
						{
							OptionAttributes = new
							{
								data_hasChild = x.HasChild,
								data_path = x.Path,
								data_level = counter,
								data_collapse = x.SortOrder is null or <= 0 ? "False" : null,
								data_breadcrumbs = x.BreadCrumbs
							},
							Text = WebUtility.HtmlDecode(LINQHelper.GetCurrentLanguageText(x.NameXml).RemoveTags()),
							Selected = x.Id == serviceId && (x.SortOrder is null or <= 0),
							Value = x.Id.ToString(CultureInfo.InvariantCulture)
						});
						counter++;
					}
					else if (service.Id == -1 && !serviceModel.isLastElement)
					{
						result.Add(new ActionSelectListItem
						{
							OptionAttributes = new
							{
								data_hasChild = false,
								data_level = counter
							},
							Text = ResourceHelper.GeneralResource("Task.AllServices"),
							Selected = serviceId == -1,
							Value = "-1"
						});
					}
					
					if (serviceModel.isLastElement)
					{
						result.Add(new ActionSelectListItem
						{
							OptionAttributes = new
							{
								data_hasChild = false,
								data_level = counter
							},
							Text = ResourceHelper.GeneralResource("Task.AllServices"),
							Selected = serviceId == -1,
							Value = "-1"
						});
					}
				}

				serviceModel.Services = result;
				return serviceModel;
			}
		}
	}
}
