/*
 * Builds search-box hints and turns picked hints back into task-list filters. GetHint adds date
 * hints when the text looks like a day and month. It then asks the domain task service for
 * suggestions for each object type in turn, under a shared budget of 15, and reports the types
 * that returned nothing. GetTasks takes the chosen hints, groups their ids by object type into a
 * dictionary and hands it to the API task service's GetAll along with paging and sort options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Dynamic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Globalization;
using AlraNix.Helpers;



namespace AlraNix.API.Domain.Services
{
    public class SearchHintService : ISearchHintService
    {
        /// <summary>
        /// Types are queried in this order, so earlier types get their share of the hint budget
        /// first. "task" is kept only when the search text is a task number.
        /// </summary>
        private static readonly string[] objectTypes = new[]
        {
            "task",
            "status",
            "category",
            "user",
            "executorgroup",
            "company",
            "asset",
            "tasktype",
            "service"
        };
        /// <summary>
        /// The domain service supplies suggestions for GetHint, and the API service in the next
        /// field runs the task listing for GetTasks.
        /// </summary>
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;
        private readonly ITaskService _apiTaskService;

        public SearchHintService(AlraNix.Domain.Services.ITaskService alraNixTaskService, ITaskService apiTaskService)
        {
            _alraNixTaskService = alraNixTaskService;
            _apiTaskService = apiTaskService;
        }

        public SearchHintModel GetHint(AlraNixDataContext dc, string search, string exclude, IAlraNixPrincipal principal)
        {
            SearchHintModel model = new SearchHintModel();
            // limit caps the hints from the type loop. diff is the base share per type, and count
            // carries unused slots from the last type that returned results.
            int limit = 15;
            int diff = 5;
            int count = 0;
            int currentLimit = 0;
            int hintsCount = 0;
            // The shared static array is never modified, because each filter below assigns a new
            // array to this variable.
            string[] objectTypesCopy = objectTypes;
            List<string> objectsNotFound = new List<string>();
            List<object> suggestions = new List<object>();

            #region Exclude
            if(!string.IsNullOrEmpty(exclude))
            {
                // Entries are compared exactly after trimming, so "User" would not exclude "user".
                string[] excludeObjects = exclude.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).ToArray();
                objectTypesCopy = objectTypes.Where(x => !excludeObjects.Any(ex => ex == x)).ToArray();
            }
            #endregion
            #region Date
            // Accepts a day and month with an optional year, such as 5.3, 05/03/24 or 5.3. with a
            // trailing separator.
            Regex regex = new Regex(@"^[0-9]{1,2}[./][0-9]{1,2}([/.]([0-9]{2,4})?)?$");
            if(regex.IsMatch(search.Trim()))
            {
                try
                {
                    DateTime dt = DateTime.MinValue;
                    // A dot means day-first order and a slash means month-first, so 3/5 is read as
                    // 5 March.
                    bool ru = search.Contains(".");
                    char splitChar = search.Contains(".") ? '.' : '/';
                    CultureInfo cultureInfo = new CultureInfo(ru ? "ru-Ru" : "en-En");
                    string[] split = search.Trim().Split(splitChar).Where(x => !string.IsNullOrEmpty(x)).ToArray();

                    // A trailing separator leaves an empty part that is dropped, so "5.3." takes
                    // the two-part path.
                    if(split.Length >= 2)
                    {
                        if(split.Length == 2)
                        {
                            string day = ru ? split[0] : split[1];
                            string month = ru ? split[1] : split[0];
                            
                            int d = int.Parse(day);
                            int m = int.Parse(month);

                            // Uses the current year. An impossible date such as 31.2 throws, and
                            // the catch below then adds no date hints.
                            dt = new DateTime(DateTime.Now.Year, m, d);
                        }
                        else
                        {
                            // When a year is present the whole text is parsed with the chosen
                            // culture. On failure dt stays MinValue and no hint is added.
                            bool look = DateTime.TryParse(search.Trim(), cultureInfo, DateTimeStyles.None, out dt);
                        }
                    }
                    
                    if(dt != DateTime.MinValue)
                    {
                        // The same date is offered three times, once for each date field. These
                        // hints are not counted toward limit, so the result can hold up to 18
                        // hints.
                        suggestions.Add(new SuggestionView
                        {
                            value = dt.ToShortDateString(),
                            data = new SuggestionSearchData
                            {
                                tagname = dt.ToShortDateString(),
                                idvalue = dt.ToShortDateString(),
                                type = "datedeadline",
                                tagresource = ResourceHelper.GeneralResource("Task.SearchDeadline")
                            }
                        });
                        suggestions.Add(new SuggestionView
                        {
                            value = dt.ToShortDateString(),
                            data = new SuggestionSearchData
                            {
                                tagname = dt.ToShortDateString(),
                                idvalue = dt.ToShortDateString(),
                                type = "dateresolutionfact",
                                tagresource = ResourceHelper.GeneralResource("Task.SearchResolutionfact")
                            }
                        });
                        suggestions.Add(new SuggestionView
                        {
                            value = dt.ToShortDateString(),
                            data = new SuggestionSearchData
                            {
                                tagname = dt.ToShortDateString(),
                                idvalue = dt.ToShortDateString(),
                                type = "datecreated",
                                tagresource = ResourceHelper.GeneralResource("Task.SearchCreated")
                            }
                        });
                    }
                }
                catch
                {
                    
                }
            }
            #endregion

            int taskid = 0;
            // Matches an optional run of # or № prefixes followed by digits, so "#123" gives
            // taskid 123. A number too large for int fails TryParse, which also drops the task
            // type.
            regex = new Regex(@"^[#№]*[0-9]+\s*$", RegexOptions.IgnoreCase);

            if(!regex.IsMatch(search.Trim()) || !int.TryParse(search.Replace("#", "").Replace("№", "").Trim(), out taskid))
            {
                objectTypesCopy = objectTypesCopy.Where(x => x != "task").ToArray();
            }

            for(int i = 0; i < objectTypesCopy.Length; i++)
            {
                string s = search;

                // Task lookups ask for exactly one hit and use the cleaned number instead of the
                // raw text.
                if(objectTypesCopy[i] == "task")
                {
                    currentLimit = 1;
                    s = taskid.ToString();
                }
                else
                {
                    currentLimit = count + diff;
                }
                
                // Trims the share so hints never pass limit. Because the loop breaks once limit is
                // reached, the share stays at least 1.
                if(hintsCount + currentLimit > limit)
                {
                    currentLimit = limit - hintsCount;
                }

                var newSugestions = _alraNixTaskService.NewSearchSuggestions(dc, s, currentLimit, objectTypesCopy[i], principal);

                int newSugestionsCount = newSugestions.Count();

                // A type with no hits is reported and leaves count unchanged, so its unused share
                // is not passed on.
                if(newSugestionsCount == 0)
                {
                    objectsNotFound.Add(objectTypesCopy[i]);
                    continue;
                }

                suggestions.AddRange(newSugestions);
                hintsCount += newSugestionsCount;
                if(limit - hintsCount <= 0)
                {
                    break;
                }

                // Unused slots roll over. With count 0 a type gets 5; if it returns 2, count
                // becomes 3 and the next type gets 8.
                count = currentLimit - newSugestionsCount;
            }

            // Comma-joined names of the queried types that had no results. Excluded types and a
            // dropped "task" are not listed.
            model.ObjectsNotFound = string.Join(",", objectsNotFound);
            model.Hints = GetHintsFromSuggestion(suggestions);

            return model;
        }
        /// <summary>
        /// Flattens suggestions into Hint records. Every item must be a SuggestionView whose data
        /// is a SuggestionSearchData, or the casts throw InvalidCastException.
        /// </summary>
        private List<Hint> GetHintsFromSuggestion(List<object> suggestions)
        {
            List<Hint> hints = new List<Hint>();
            foreach(SuggestionView sugestion in suggestions)
            {
                SuggestionSearchData data = (SuggestionSearchData)sugestion.data;
                hints.Add(new Hint
                {
                    Id = data.idvalue,
                    Name = data.tagname,
                    ObjectType = data.type,
                    TypeName = data.tagresource
                });
            }
            return hints;
        }

        /// <summary>
        /// SearchCondition must itself expose a SearchCondition collection, since the helper reads
        /// that member. The converted conditions go in as the last argument of GetAll, alongside a
        /// fixed false flag.
        /// </summary>
        public TaskListView GetTasks(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic SearchCondition, string fields, string sort, string include, string search, int serviceid, int filterid, bool archive, int pagesize, int page, bool isLikeSearch = false, bool count = true, TaskFilter taskFilter = null)
        {
            var conditions = GetSearchConditionsDictionary(dc, SearchCondition);
            dynamic view = _apiTaskService.GetAll(dc, principal, fields, sort, include, search, serviceid, filterid, archive, pagesize, page, isLikeSearch, count, false, taskFilter, conditions);
            return (TaskListView)view;
        }

        /// <summary>
        /// Groups the chosen hint ids by object type. Returns null rather than an empty dictionary
        /// when there are no conditions.
        /// </summary>
        private Dictionary<string, List<object>> GetSearchConditionsDictionary(AlraNixDataContext dc, dynamic model)
        {
            if(model == null || model.SearchCondition == null || model.SearchCondition.Count == 0)
            {
                return null;
            }

            var searchConditions = new Dictionary<string, List<object>>();
            int diff = 1;

            foreach(dynamic search in model.SearchCondition)
            {
                string type = search.ObjectType != null ? search.ObjectType : "";
                string ids = search.Id != null ? search.Id : "";

                if(string.IsNullOrEmpty(ids) || string.IsNullOrEmpty(type))
                {
                    continue;
                }

                List<string> idsArray = ids.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).ToList();

                if(idsArray.Count() == 0)
                {
                    continue;
                }

                // Entries with the same type share one list. The key is created before parsing, so
                // a type whose ids all fail to parse still appears with an empty list.
                if(!searchConditions.ContainsKey(type))
                {
                    searchConditions.Add(type, new List<object>());
                }

                switch(type)
                {
                    case "category":
                        // A single category id becomes "id-0". Several ids break out of the switch
                        // to the tagging loop below.
                        if(idsArray.Count == 1)
                        {
                            searchConditions[type].Add($"{idsArray.First()}-0");
                            continue;
                        }
                        break;
                    case "service":
                        foreach(string id in idsArray)
                        {
                            if(!string.IsNullOrEmpty(id))
                            {
                                searchConditions[type].Add(id);
                            }
                        }
                        continue;
                    case "datedeadline":
                    case "dateresolutionfact":
                    case "datecreated":
                        foreach(string id in idsArray)
                        {
                            DateTime dt = default(DateTime);
                            // Parsed with the current culture, and unparsable values are skipped.
                            if(DateTime.TryParse(id, out dt))
                            {
                                searchConditions[type].Add(dt);
                            }
                        }
                        continue;
                    default:
                        // Any other type expects integer ids, and non-numeric ones are dropped.
                        foreach(string id in idsArray)
                        {
                            int num;
                            if(int.TryParse(id, out num))
                            {
                                searchConditions[type].Add(num);
                            }
                        }
                        continue;
                }

                // Only multi-id category entries reach this loop. Each id is tagged with a group
                // number, so a first such entry "4,7" gives "4-1" and "7-1", and the next one uses
                // -2.
                foreach(string id in idsArray)
                {
                    searchConditions[type].Add($"{id}-{diff}");
                }

                diff++;
            }

            return searchConditions;
        }
    }
}
