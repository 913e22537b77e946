/*
 * Turns task search filters into queries and display data. GetTaskFilterCollection parses a
 * "key_value|key_value" filter string into a dictionary of value lists. SearchFilter narrows a
 * task query with that dictionary, and GetSearchTempModel turns the same dictionary into labelled
 * entries for display. GetQueryModel builds one lookup query per filter type for a typed search
 * term. FullTextSearchQuery and LikeSearchQuery narrow tasks by free text, through a database
 * table function or through a runtime-parsed LINQ predicate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using AlraNix.Common.Domain;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Security;
using AlraNix.Specifications;
using LinqKit;

namespace AlraNix.Domain.Helpers;

public static class TaskSearchHelper
{
    /// <summary>
    /// Filter querys by SearchFilter Values
    /// </summary>
    public static IQueryable<Models.Task> SearchFilter(IQueryable<Models.Task> query, Dictionary<string, List<object>> values)
    {
        // Each key adds its own Where, so different keys are combined with AND. Keys not listed in
        // the switch leave the query unchanged.
        foreach (var value in values)
        {
            // Values are converted with ToInteger; null or unconvertible values become 0 and are
            // dropped. The non-integer cases below (category, service, dates) read value.Value
            // directly instead.
            var lstIds = value.Value.Select(s => (s?.ToInteger()).GetValueOrDefault()).Where(s => s != 0).ToList();

            // Matching is case-insensitive on the key.
            switch (value.Key.ToLower())
            {
                case "status":
                    query = query.Where(x => lstIds.Contains(x.StatusId));
                    break;
                case "category":

                    // Each category value is a '-'-separated string whose parts
                    // CategoryValueDetail turns into an Id and an Order.
                    var listCategoryValues = new List<CategoryValueDetail>();
                    foreach (var val in value.Value)
                    {
                        var values1 = val.ToString().Split('-');
                        listCategoryValues.Add(new CategoryValueDetail(values1));
                    }

                    // The Order groups decide how categories combine. Groups with Order 0 and
                    // single-member groups merge into one set in which every id is required. Each
                    // other group needs at least one of its ids. For example, inputs with orders
                    // 0:{5}, 2:{7,8}, 3:{9} require categories 5 and 9, plus either 7 or 8.
                    var categoryGroups = listCategoryValues.GroupBy(x => x.Order);

                    var categoriesAndCondition = categoryGroups.Where(x => x.Key == 0 || x.Count() == 1).SelectMany(x => x.Select(c => c.Id)).ToArray();

                    if (categoriesAndCondition.Length != 0)
                        query = query.Where(x => x.TaskCategories.Count(tc => categoriesAndCondition.Contains(tc.CategoryId)) == categoriesAndCondition.Count());

                    var categoriesAll = categoryGroups.Where(x => x.Key != 0 && x.Count() > 1);

                    foreach (var p in categoriesAll)
                    {
                        var arrayIds = p.Select(c => c.Id).ToArray();
                        
                        // Each multi-member group adds a separate Where: OR inside the group, AND
                        // across groups.
                        query = query.Where(t => t.TaskCategories.Any(tc => arrayIds.Contains(tc.CategoryId)));
                    }

                    break;
                case "creator":
                    query = query.Where(x => lstIds.Contains(x.CreatorId));
                    break;
                case "asset":
                    query = query.Where(x => x.TaskAssets.Any(ta => lstIds.Contains(ta.AssetId)));
                    break;
                case "executor":
                    query = query.Where(x => x.TaskExecutors.Any(te => lstIds.Contains(te.UserId)));
                    break;
                case "observer":
                    query = query.Where(x => x.TaskParticipants.Any(te => lstIds.Contains(te.UserId)));
                    break;
                case "executorgroup":
                    query = query.Where(x => x.ExecutorGroupId.HasValue && lstIds.Contains(x.ExecutorGroupId.Value));
                    break;
                case "tasktype":
                    query = query.Where(x => lstIds.Contains(x.TypeId));
                    break;
                case "company":
                    query = query.Where(x => lstIds.Contains(x.Creator.CompanyId));
                    break;
                case "task":
                    query = query.Where(x => lstIds.Contains(x.Id));
                    break;
                case "service":
                    // The predicate starts as false so the loop can OR onto it. With an empty
                    // value list it stays false and no task matches.
                    ISpecification<Models.Task> predicateOrValues = new Specification<Models.Task>(p => false);

                    foreach (var servicePath in value.Value)
                    {
                        predicateOrValues = predicateOrValues.Or(new Specification<Models.Task>(
                                p => p.Service != null && 
                                     p.Service.Path.StartsWith(servicePath.ToString().Replace("-", "|"))));
                    }

                    query = query.Where(predicateOrValues.Predicate);

                    break;
                case "datedeadline":
                    // Tasks without a deadline are excluded first, so the following .Value access
                    // only sees tasks that have one.
                    query = query.Where(x => x.Deadline.HasValue);
                    var predicateDateDeadline = PredicateBuilder.New<Models.Task>();
                    foreach (var date in value.Value)
                    {
                        predicateDateDeadline = predicateDateDeadline.Or(
                                    q => q.Deadline.Value.Date == (DateTime)date);
                    }
                    query = query.Where(predicateDateDeadline);
                    break;
                case "dateresolutionfact":
                    // Tasks without an actual resolution date are excluded first, for the same
                    // reason as the deadline case.
                    query = query.Where(x => x.ResolutionDateFact.HasValue);
                    var predicateDateResolutionFact = PredicateBuilder.New<Models.Task>();
                    foreach (var date in value.Value)
                    {
                        predicateDateResolutionFact = predicateDateResolutionFact.Or(
                                    x => x.ResolutionDateFact.Value.Date == (DateTime)date);
                    }
                    query = query.Where(predicateDateResolutionFact);
                    break;
                case "datecreated":
                    // Created is not nullable, so no HasValue filter is needed before comparing by
                    // day.
                    var predicateDateCreated = PredicateBuilder.New<Models.Task>();
                    foreach (var date in value.Value)
                    {
                        predicateDateCreated = predicateDateCreated.Or(
                                    x => x.Created.Date == (DateTime)date);
                    }
                    query = query.Where(predicateDateCreated);
                    break;
            }
        }

        return query;
    }

    /// <summary>
    /// Filling SearchQueryModel by search term
    /// </summary>
    public static SearchQueryModel GetQueryModel(AlraNixDataContext dc, string searchTerm, string queryType, IAlraNixPrincipal principal)
    {
        // The term is lowercased once here, and every case below compares it against lowercased
        // columns.
        searchTerm = searchTerm.ToLower().Trim();

        // Returns null for unknown types, for "executorgroup" without the viewusers role, and for
        // "task" with a non-numeric term. Callers must handle null. PriorityId goes from 1 to 8
        // across the cases.
        switch (queryType.ToLower())
        {
            case "status":
                return new SearchQueryModel
                {
                    PriorityId = 1,
                    ResourceName = "Task.Status",
                    Query = dc.Status.Where(c => Convert.ToString(c.NameXmlMapped).ToLower().Contains(searchTerm))
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.Name
                            })
                };
            case "category":
                return new SearchQueryModel
                {
                    PriorityId = 1,
                    ResourceName = "Common.Category",
                    Query = dc.Categories.Where(c => Convert.ToString(c.NameXmlMapped).ToLower().Contains(searchTerm))
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.Name
                            })
                };
            case "user":
                return new SearchQueryModel
                {
                    PriorityId = 2,
                    ResourceName = "",
                    Query = dc.Users.Where(UserSpecification.Search(searchTerm).And(UserSpecification.VisibleFor(dc, principal)).Predicate).Where(x => !x.IsArchive)
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.Name,
                                Type = x.Role.TypeId
                            })
                };
            case "executorgroup":
                // Executor groups are offered only to principals holding the "viewusers" role.
                if (!principal.IsInRole("viewusers"))
                {
                    return null;
                }

                return new SearchQueryModel
                {
                    PriorityId = 3,
                    ResourceName = "Task.ExecutorGroup",
                    Query = dc.ExecutorGroups.Where(eg => eg.Name.ToLower().Contains(searchTerm))
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.Name
                            })
                };
            case "company":
                return new SearchQueryModel
                {
                    PriorityId = 4,
                    ResourceName = "Common.Company",
                    Query = dc.Companies.Where(CompanySpecifications.SearchCompany(searchTerm).And(CompanySpecifications.AvailableUserCompanies(dc, principal)).Predicate)
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.Name,
                                Type = x.TypeId
                            })
                };
            case "asset":
                return new SearchQueryModel
                {
                    PriorityId = 5,
                    ResourceName = "Asset._Asset",
                    Query = dc.Assets.Where(AssetSpecification.SearchAssetsInName(searchTerm).And(AssetSpecification.AssetByUser(dc, principal)).Predicate)
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.GenerateFullName(true),
                            })
                };
            case "tasktype":
                return new SearchQueryModel
                {
                    PriorityId = 6,
                    ResourceName = "Common.TaskType",
                    Query = dc.TaskTypes.Where(c => Convert.ToString(c.NameXmlMapped).ToLower().Contains(searchTerm))
                            .Select(x => new NewSearchResult
                            {
                                Id = x.Id,
                                Name = x.Name
                            })
                };
            case "service":
                // Assumes the principal's identity is an IAlraNixIdentity; any other identity type
                // makes the cast throw.
                var identity = (IAlraNixIdentity)principal.Identity;
                // Collects the distinct service paths linked to the current user, ignoring deleted
                // links and archived users. These act as root prefixes for the visible services.
                var sId = dc.ServiceUserSimplyViews.Where(x => x.UserId == identity.Id && !x.IsDeleted && !x.User.IsArchive)
                          .Select(x => new { x.Service.Path }).Distinct();

                return new SearchQueryModel
                {
                    PriorityId = 7,
                    ResourceName = "Common.Service",
                    Query = dc.Services.Join(dc.uf_ServiceNameOrder(identity.Language),
                        s => s.Id,
                        f => f.Id, (s, f) => new { s, f })
                        .Where(x => !x.s.IsArchive &&
                                    x.f.CurrentName.ToLower().Contains(searchTerm) &&
                                    sId.Any(p => EF.Functions.ILike(x.s.Path, p.Path + "%")))
                        .OrderBy(x => x.s.OrderNumber)
                        .Select(x => new NewSearchResult
                        {
                            Id = x.s.Path,
                            Name = x.s.FullName
                        })
                };

            case "task":
                int taskId = 0;
                // Only a numeric term produces a query. The query yields one row when a task with
                // that id exists and none otherwise.
                if (int.TryParse(searchTerm.Trim(), out taskId))
                {
                    return new SearchQueryModel
                    {
                        PriorityId = 8,
                        ResourceName = "Common.Ticket",
                        Query = dc.Tasks.Where(x => x.Id == taskId).Select(x => new NewSearchResult { Id = taskId, Name = searchTerm.Trim() })
                    };
                }

                return null;
            default:
                    return null;
        }
    }

    /// <summary>
    /// Get temp model for view
    /// </summary>
    public static List<SearchTaskTempModel> GetSearchTempModel(AlraNixDataContext dc, Dictionary<string, List<object>> values)
    {
        var result = new List<SearchTaskTempModel>();
        // Shared by the company and asset cases, and reassigned before each use.
        List<int> ids = null;

        foreach (var value in values)
        {
            // Cases that set query and break fall through to the shared id lookup after the
            // switch. Cases that end with continue add their own entries and skip it. Unknown keys
            // leave query null and add nothing.
            IQueryable<INamedEntity> query = null;
            var resourceKey = "";

            switch (value.Key.ToLower())
            {
                case "status":
                    query = dc.Status.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Task.Status");
                    break;
                case "category":
                    query = dc.Categories.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Common.Category");

                    var listCategoryValues = new List<CategoryValueDetail>();
                    foreach (var val in value.Value)
                    {
                        var values1 = val.ToString().Split('-');
                        listCategoryValues.Add(new CategoryValueDetail(values1));
                    }

                    // Category names are fetched in one query, keyed by id.
                    var categoryDictionary = query.Where(x => listCategoryValues.Select(l => l.Id).Contains(x.Id)).ToDictionary(x => x.Id, x => x.Name);

                    // Entries follow the input order and keep each value's Order. Ids missing from
                    // the database are skipped. A repeated input value produces a repeated entry.
                    foreach (var rezult in listCategoryValues.Where(x => categoryDictionary.Select(d => d.Key).Contains(x.Id)))
                        result.Add(new SearchTaskTempModel { Id = rezult.Id, Name = categoryDictionary[rezult.Id], Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", categoryDictionary[rezult.Id], resourceKey), Order = rezult.Order });

                    continue;
                case "creator":
                    query = dc.Users.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Task.Opener");
                    break;
                case "executor":
                    query = dc.Users.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Task.Executor");
                    break;
                case "observer":
                    query = dc.Users.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Task.Observer");
                    break;
                case "executorgroup":
                    query = dc.ExecutorGroups.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Task.ExecutorGroup");
                    break;
                case "tasktype":
                    query = dc.TaskTypes.AsQueryable();
                    resourceKey = ResourceHelper.GeneralResource("Common.TaskType");
                    break;
                case "service":
                    // Values are converted from '-' to '|' and matched against whole paths with
                    // Contains. This is an exact match, whereas SearchFilter uses a prefix match.
                    foreach (var rezult in dc.Services.Where(x => value.Value.Select(v => v.ToString().Replace("-", "|")).Contains(x.Path)).Select(x => new NewSearchResult
                                                {
                                                    Id = x.Id,
                                                    Name = x.FullName
                                                })){ result.Add(new SearchTaskTempModel { Id = rezult.Id, Name = rezult.Name, Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", rezult.Name, ResourceHelper.GeneralResource("Common.Service")) }); }

                    continue;
                case "company":
                    // Unlike the shared lookup, ids here are only deduplicated; nulls and zeros
                    // are not removed.
                    ids = value.Value.Select(s => s.ToInteger().GetValueOrDefault()).Distinct().ToList();
                    var companies = dc.Companies.Where(x => ids.Contains(x.Id))
                                                .Select(x => new NewSearchResult
                                                {
                                                    Id = x.Id,
                                                    Name = x.Name,
                                                    Type = x.TypeId
                                                }).ToList();

                    foreach (var company in companies)
                    {
                        string resourceKeyCompanyType;
                        // The label depends on the company type. Clients and ExternalContractors
                        // have their own labels, and every other type uses the issuer department
                        // label.
                        if (company.Type == (int)CompanyType.Clients)
                        {
                            resourceKeyCompanyType = ResourceHelper.GeneralResource("Company.Client");
                        }
                        else
                        {
                            resourceKeyCompanyType = company.Type == (int)CompanyType.ExternalContractors
                                ? ResourceHelper.GeneralResource("Company.ExternalContractor")
                                : ResourceHelper.GeneralResource("Company.IssuerDeparment");
                        }
                        result.Add(new SearchTaskTempModel { Id = company.Id, Name = company.Name, Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", company.Name, resourceKeyCompanyType) });
                    }
                    continue;
                case "asset":
                    ids = value.Value.Select(s => s.ToInteger().GetValueOrDefault()).Distinct().ToList();
                    var assets = dc.Assets.Where(x => ids.Contains(x.Id))
                                .Select(x => new NewSearchResult
                                    {
                                        Id = x.Id,
                                        Name = x.GenerateFullName(true)
                                    });

                    // The asset query is not materialised first; enumerating it in the foreach
                    // runs it.
                    foreach(var asset in assets)
                        result.Add(new SearchTaskTempModel { Id = asset.Id, Name = asset.Name, Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", asset.Name, ResourceHelper.GeneralResource("Asset._Asset")) });

                    continue;
                case "task":
                    // Task ids are echoed back without a database lookup, so nonexistent ids still
                    // appear.
                    foreach (var taskId in value.Value)
                        result.Add(new SearchTaskTempModel { Id = taskId, Name = taskId.ToString(), Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", taskId.ToString(), ResourceHelper.GeneralResource("Common.Ticket"))});

                    continue;
                case "datedeadline":
                case "dateresolutionfact":
                case "datecreated":
                    // Strips "date" from the key to build the label resource name. For example,
                    // "datecreated" becomes "created" and then "Task.SearchCreated", and
                    // "datedeadline" becomes "Task.SearchDeadline".
                    var resourceDataName = value.Key.Replace("date", "");

                    foreach (var date in value.Value)
                        result.Add(new SearchTaskTempModel { Id = date, Name = date.ToString(), Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", ((DateTime)date).Date.ToShortDateString(), ResourceHelper.GeneralResource(string.Format("Task.Search{0}{1}", resourceDataName[0].ToString().ToUpper(), resourceDataName.Substring(1)))) });
                    continue;
            }

            if (query != null)
            {
                // Ids are filtered the same way as in SearchFilter, so both methods see the same
                // set of ids.
                var lstIds = value.Value.Select(s => (s?.ToInteger()).GetValueOrDefault()).Where(s => s != 0).ToList();

                var rezults = query.Where(x => lstIds.Contains(x.Id))
                                    .Select(x => new NewSearchResult
                                    {
                                        Id = x.Id,
                                        Name = x.Name
                                    })
                                    .ToList();

                foreach (var rezult in rezults)
                    result.Add(new SearchTaskTempModel { Id = rezult.Id, Name = rezult.Name, Type = value.Key.ToLower(), FullName = string.Format("{0} ({1})", rezult.Name, resourceKey) });
            
            }
        }

        return result;
    }

    /// <summary>
    /// FullTextSearch
    /// </summary>
    public static IQueryable<Models.Task> FullTextSearchQuery(this IQueryable<Models.Task> query, AlraNixDataContext dc, string searchWord, bool isNotClient)
    {
        int taskid = 0;
        // Leading '#' and '№' are stripped so that "#123" is treated as task number 123.
        if (int.TryParse(searchWord.Trim().Replace("#", "").Replace("№",""), out taskid))
        {
            // Existence is checked against all tasks, not against the incoming query. An id that
            // exists but is filtered out of query therefore gives an empty result instead of a
            // full-text search.
            if (dc.Tasks.Any(x => x.Id == taskid))
            {
                return query.Where(x => x.Id == taskid);
            }
        }
        
        // The words are joined with this separator into one expression for the table function.
        string _and_ = " & ";
        // Apostrophes become spaces, and &, |, < and > are removed. The terms are wrapped in
        // apostrophes and joined with " & " below, so these characters in user input would change
        // the expression's structure.
        searchWord = searchWord.Replace("'", " ").Replace("&", "").Replace("|", "").Replace("<", "").Replace(">", "");

        var result = new List<string>();

        // A term that starts or ends with '*', or is wrapped in double quotes, is sent as one
        // quoted term. A leading '*' is moved to the end, so "*pump" becomes 'pump*'.
        if (searchWord.StartsWith("*") || searchWord.Trim().EndsWith("*") || (searchWord.StartsWith("\"") && searchWord.Trim().EndsWith("\"")))
        {
            var s = searchWord.Replace("\"", "");
            result.Add(string.Format("'{0}'", s.StartsWith("*") ? s.Remove(0, 1) + "*" : s));
        }
        else
        {
            // Otherwise runs of whitespace collapse to one space, and each word is quoted
            // separately. "foo  bar" becomes 'foo' & 'bar', so every word is required.
            var expression = Regex.Replace(searchWord.Replace("\"", ""), @"\s+", " ").Split(' ');
            if (expression.Length > 0)
            {
                var format = "'{0}'";
                foreach (var item in expression)
                {
                    result.Add(string.Format(format, item));
                }
            }
        }

        if (!result.Any())
        { return query; }

        // isNotClient is passed straight to the table function.
        var ftsQuery = dc.tf_ContainsFullTaskTable(String.Join(_and_, result), isNotClient);

        // The join keeps only tasks whose Id appears in the full-text result; the result's own
        // columns are discarded.
        return query.Join(ftsQuery, task => task.Id, fts => fts.Id, (task, fts) => task);
    }

    /// <summary>
    /// Dynamic Where by searchWords
    /// </summary>
    public static IQueryable<Models.Task> LikeSearchQuery(this IQueryable<Models.Task> query, string searchWords)
    {
        // Removes at most one leading quote, one trailing quote and then one trailing '*'. For
        // example, "\"Pump*\"" becomes "pump". A leading '*' is kept and searched literally.
        string searchWBase = searchWords.Trim().ToLower();
        if (searchWBase.StartsWith("\""))
        {
            searchWBase = searchWBase.Remove(0, 1);
        }

        if (searchWBase.EndsWith("\""))
        {
            searchWBase = searchWBase.Remove(searchWBase.Length - 1);
        }

        if (searchWBase.EndsWith("*"))
        {
            searchWBase = searchWBase.Remove(searchWBase.Length - 1);
        }

        // This is a System.Linq.Dynamic.Core string parsed at runtime, so renaming any of these
        // Task members breaks the search at runtime, not at build time. The term is passed as
        // parameter @0 rather than spliced into the string.
        var predicate = "Name.ToLower().Contains(@0)"
                    + "||Description.ToLower().Contains(@0)"
                    + "||Files.ToLower().Contains(@0)"
                    + "||AdditionalFiles.ToLower().Contains(@0)"
                    + "||Executors.ToLower().Contains(@0)"
                    + "||Participants.ToLower().Contains(@0)"
                    + "||Coordinators.ToLower().Contains(@0)"
                    + "||Categories.ToLower().Contains(@0)"
                    + "||Assets.ToLower().Contains(@0)"
                    + "||Creator.Name.ToLower().Contains(@0)"
                    + "||Convert.ToString(DataMapped).ToLower().Contains(@0)";

        // Any field containing the lowercased term matches, because the fields are ORed.
        return query.Where(predicate, searchWBase);
    }

    /// <summary>
    /// GetTaskFilterCollection
    /// </summary>
    public static Dictionary<string, List<object>> GetTaskFilterCollection(string searchFilterKey)
    {
        var collection = new Dictionary<string, List<object>>();
        var key = searchFilterKey;

        // A null or empty key gives an empty dictionary, which SearchFilter treats as no
        // filtering.
        if (string.IsNullOrEmpty(key))
        {
            return collection;
        }

        // The format is "key_value" items separated by '|'. For example,
        // "status_3|status_5|service_1-4" gives status → ["3","5"] and service → ["1-4"]. Repeated
        // keys accumulate into one list.
        var itemArray = key.Split('|');
        foreach (string item in itemArray)
        {
            if (!string.IsNullOrEmpty(item))
            {
                // Each non-empty item needs at least one '_'. Without one, reading valueItems[1]
                // throws IndexOutOfRangeException. Parts after a second '_' are ignored.
                string[] valueItems = item.Split('_');
                int val;
                if (valueItems[0].StartsWith("date"))
                {
                    DateTime date;
                    // Date keys store a parsed DateTime, which SearchFilter and GetSearchTempModel
                    // cast back. Unparsable dates are dropped.
                    if (DateTime.TryParse(valueItems[1], out date))
                    {
                        if (collection.ContainsKey(valueItems[0]))
                            collection[valueItems[0]].Add(date);
                        else
                            collection.Add(valueItems[0], new List<object> { date });
                    }
                }
                else if (valueItems[0].StartsWith("service") || valueItems[0].StartsWith("category") || int.TryParse(valueItems[1], out val))
                {
                    if (collection.ContainsKey(valueItems[0]))
                        collection[valueItems[0]].Add(valueItems[1]);
                    else
                        collection.Add(valueItems[0], new List<object> { valueItems[1] });
                }
            }
        }
        return collection;
    }
}
