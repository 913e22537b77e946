/*
 * Shows the API request log, which is read from its own connection string, as a report page. Index
 * first checks that the report is enabled. It then narrows the log by optional search text and a
 * number of recent days. From there it takes one of three paths: it builds blocking sessions from
 * 429 responses, it returns one page of per-value counts for a chosen column, or it returns one
 * page of raw records through PaginatedList. Session turns the 429 records into ApiLoggingView
 * rows, the grouped paths fill ApiLoggingGroup rows, and PaginatedList does the count-then-page
 * fetch for the raw list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure.Attributes;
using LinqKit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace AlraNix.Mvc.MvcControllers.CustomReports
{
    [PermissionAuthorize(Roles = "viewreports")]
    public class ApiLoggingController : Controller
    {
        private bool enabled = false;
        private string _logConnectionString;
        /// <summary>
        /// This one size is used to page both the grouped lists and the raw record list.
        /// </summary>
        private readonly int _pageSize = 100;
        
        /// <summary>
        /// enabled and the log connection string are read once here; if either check fails, every
        /// call to Index returns 400.
        /// </summary>
        public ApiLoggingController( IConfiguration config)
        {
            _logConnectionString = config.GetSection("appSettings:apiRateLimit")["logConnectionString"];
            var siteId = config.GetSection("appSettings:apiRateLimit")["sitePrefix"];
                   
            //если это сайт хостинга, то включаем журнал
            enabled = (siteId == "last")|| (AppServicesHelper.GetDbNameFromXHeader() == "is4_53_test2");
        }
        
        /// <summary>
        /// Keeps only 429 records from the filtered query, loads them in ascending Id order and
        /// groups them by DbName + "_" + Ip. A session lasts up to 60 minutes from its first
        /// record. For example, records at 10:00, 10:30 and 11:05 give one session of 2, from 10:00
        /// to 10:30, and a new session of 1 at 11:05.
        /// </summary>
        private async Task<IActionResult> Session(IQueryable<ApiLogging> query)
        {
            List<ApiLoggingView> viewData = new List<ApiLoggingView>();
            
            using ( var dataContext = new AlraNixDataContext(_logConnectionString))
            {
              var records = await query.Where(s => s.StatusCode == "429")
                  .OrderBy(s => s.Id).ToListAsync();

                var listBySession = records.GroupBy(s => s.DbName + "_" + s.Ip).ToList();
                
                foreach (var session in listBySession)
                {

                    // A new view's Date is DateTime.MinValue, so the first record of a group
                    // always gives a huge diff and takes the else branch, which fills in this
                    // view.
                    var view = new ApiLoggingView(); //переменная для хранения времени начала и окончания сессии
                    viewData.Add(view);
                    
                    foreach (var item in session)
                    {
                        
                        // The diff is measured from the session's start, not from the previous
                        // record, so a steady stream of records is still cut into 60-minute
                        // blocks.
                        TimeSpan diff = item.Date - view.Date;
                        
                        if (diff.TotalMinutes < 60)
                        {
                            // If a record has no DateEnd, its own Date marks the end of the
                            // session.
                            view.DateEnd = item.DateEnd ?? item.Date;
                            
                            view.OutOfLimit = view.OutOfLimit + 1;
                        }
                        else
                        {
                            
                            // An empty DbName means the view is still the unfilled one made for
                            // this group, so it is reused rather than adding a second row.
                            if (!String.IsNullOrEmpty(view.DbName))
                            {
                                view = new ApiLoggingView();
                                viewData.Add(view);
                            }
                            
                            view.ServerName = item.SitePrefix;
                            view.DbName = item.DbName;
                            
                            view.Date = item.Date;
                            view.DateEnd = item.DateEnd ?? item.Date;
                            view.Ip = item.Ip;
                            view.OutOfLimit = 1;

                        }
                        
                       
                    }
                    
                }
                
            }

            // Sessions from all groups are merged and shown with the latest start first; this path
            // has no paging.
            return View("Session", viewData.OrderByDescending(s=> s.Date).ToList());
        }

        /// <summary>
        /// When groupBy is blank it defaults to Session. Paging state moves between requests
        /// through currentFilter and pageNumber, and days limits the records to that many recent
        /// days.
        /// </summary>
        public async Task<IActionResult> Index(string groupBy, string searchString, string currentFilter, int? pageNumber, int? days)
        {
            //если не сайт хостинга, то возвращаем ошибку
            if (!enabled ||String.IsNullOrWhiteSpace(_logConnectionString))
            {
                return  this.BadRequest();
            }

            if (String.IsNullOrWhiteSpace(groupBy))
            {
                groupBy = "Session";
            }
            
            ViewBag.GroupBy = groupBy;

            //кол-во последних дней для отображения, по умолчанию 1
            days = days??1; 
            ViewBag.Days = days;
            
            // The "All" option has no case in the switch below, so choosing it falls through to
            // the raw paged list.
            List<SelectListItem> groupByOptions = new List<SelectListItem>
            {
                new SelectListItem { Value = "Session", Text = "Сессии блокировки", Selected = groupBy == "Session" },
                new SelectListItem { Value = "DbName", Text = "Базы", Selected = groupBy == "DbName" },
                new SelectListItem { Value = "UserName", Text = "Пользователи", Selected = groupBy == "UserName" },
                new SelectListItem { Value = "SitePrefix", Text = "Сервер", Selected = groupBy == "SitePrefix" },
                new SelectListItem { Value = "StatusCode", Text = "Статус", Selected = groupBy == "StatusCode" },
                new SelectListItem { Value = "All", Text = "Все записи" }
            };

            ViewBag.GroupByOptions = groupByOptions;
            
            IQueryable<ApiLogging> query;
            var dataContext = new AlraNixDataContext(_logConnectionString);
            {
                //заполняем данные для страницы индекс

                query = dataContext.ApiLogging; //запрос по логу
               
                //если выполнен поиск, то начинаем с первой страницы
                if (searchString != null)
                {
                    // A new search starts over at page 1. Otherwise currentFilter brings back the
                    // search from the previous page link.
                    pageNumber = 1;
                }
                else
                {
                    searchString = currentFilter;
                }

                ViewBag.CurrentFilter = searchString;

                
                pageNumber = pageNumber ?? 1;
                ViewBag.CurrentPage = pageNumber;
                
                ViewBag.TotalPages = _pageSize;
                //если задан поисковый запрос
                if (!String.IsNullOrEmpty(searchString))
                {
                    // A record matches if the search text appears in any one of these six columns.
                    query = query.Where(s => s.Ip.Contains(searchString)
                                             || s.Query.Contains(searchString)
                                             || s.UserName.Contains(searchString)
                                             || s.SitePrefix.Contains(searchString)
                                             || s.DbName.Contains(searchString)
                                             || s.StatusCode.Contains(searchString));
                }


                 // With days = 1, this keeps records from the last 24 hours before the request.
                 query = query.Where(s => s.Date > DateTime.Now.AddDays(-(int)days));
                 
                 //если есть запрос по группировке
                 if (!String.IsNullOrEmpty(groupBy))
                 {
                     // For the session path this ordering is replaced, because Session sorts the
                     // 429 records by ascending Id again.
                     query = query.OrderByDescending(s => s.Id);
                     
                    // The value is lowercased before the switch, so any letter case in the request
                    // works; a value that matches no case falls through to the raw list.
                    switch (groupBy.ToLower())
                    {
                        case "session":

                            return await Session(query);
                            
                        case "username":
                            
                            // Each group reports its total number of rows and how many of them
                            // were 429. Skip and Take then page over the groups themselves, so
                            // page 3 skips 200 groups and takes the next 100.
                            var listByUsername =await query.GroupBy(x => x.UserName).Select(g => new ApiLoggingGroup()
                                {
                                    GroupKey = g.Key,
                                    Count = g.Count(),
                                    OutOfLimit = g.Where(ss => ss.StatusCode == "429").Count()
                                })
                                .Skip(_pageSize * (pageNumber.Value - 1))
                                .Take(_pageSize).ToListAsync();
                             
                            return View("GroupedIndex", listByUsername);
                            
                        case "dbname":
                            
                            var listByDbname = await query
                                .GroupBy(x => x.DbName).Select(g => new ApiLoggingGroup()
                                {
                                    GroupKey = g.Key,
                                    Count = g.Count(),
                                    OutOfLimit =  g.Where(ss => ss.StatusCode == "429").Count()
                                })
                                .Skip(_pageSize * (pageNumber.Value - 1))
                                .Take(_pageSize).ToListAsync();
                            
                            return View("GroupedIndex", listByDbname);

                        case "siteprefix":
                            
                            var listByServerName = await query
                                .GroupBy(x => x.SitePrefix).Select(g => new ApiLoggingGroup
                                (

                                )
                                {
                                    GroupKey = g.Key,
                                    Count = g.Count(),
                                    OutOfLimit = g.Where(ss => ss.StatusCode == "429").Count()
                                })
                                .Skip(_pageSize * (pageNumber.Value - 1))
                                .Take(_pageSize).ToListAsync();
                            
                            return View("GroupedIndex", listByServerName);
                        case "statuscode":
                            
                            var listByStatusCode = await query
                                .GroupBy(x => x.StatusCode).Select(g => new ApiLoggingGroup
                                {
                                    GroupKey = g.Key,
                                    Count = g.Count(),
                                    OutOfLimit = g.Where(ss => ss.StatusCode == "429").Count()
                                })
                                .Skip(_pageSize * (pageNumber.Value - 1))
                                .Take(_pageSize).ToListAsync();
                            
                            return View("GroupedIndex", listByStatusCode);


                    }

                }

               
                // The raw list shows the newest records first.
                query = query.OrderByDescending(s => s.Id);
                // AsNoTracking keeps the page read-only. CreateAsync counts the whole filtered
                // query and then fetches only the requested page.
                var data = await PaginatedList<ApiLogging>.CreateAsync(query.AsNoTracking(), pageNumber.Value, _pageSize);
                
                return View(data);
            }



        }

        

    }
    /// <summary>
    /// Holds one blocking session: the server and database, the client IP, the times of the first
    /// and last 429 response, and how many 429 responses fell inside the session.
    /// </summary>
    public class ApiLoggingView
    {
        public DateTime Date { get; set; }
        public String ServerName { get; set; }
        public String Ip { get; set; }
        public String DbName { get; set; }
        public int OutOfLimit { get; set; }
        public DateTime DateEnd { get; set; }

    }

    

    /// <summary>
    /// Holds one row of a grouped report: the grouping value, the total number of records and how
    /// many of them returned status 429.
    /// </summary>
    public class ApiLoggingGroup
    {
        public string GroupKey { get; set; }
        public int Count { get; set; }
        public int OutOfLimit { get; set; }
    }
    
    /// <summary>
    /// A list that holds only the items of the current page, together with the page number and page
    /// count that the view uses for navigation.
    /// </summary>
    public class PaginatedList<T> : List<T>
    {
        public int PageIndex { get; private set; }
        public int TotalPages { get; private set; }
    
        public PaginatedList(List<T> items, int count, int pageIndex, int pageSize)
        {
            PageIndex = pageIndex;
            // Rounds up, so 250 records at 100 per page give 3 pages, and 0 records give 0 pages.
            TotalPages = (int)Math.Ceiling(count / (double)pageSize);
    
            this.AddRange(items);
        }
    
        public bool HasPreviousPage
        {
            get
            {
                // Pages are numbered from 1.
                return (PageIndex > 1);
            }
        }
    
        public bool HasNextPage
        {
            get
            {
                // With TotalPages 0, page 1 reports no next page.
                return (PageIndex < TotalPages);
            }
        }
    
        public static async Task<PaginatedList<T>> CreateAsync(
            IQueryable<T> source, int pageIndex, int pageSize)
        {
            // Runs two queries: one counts the whole source and one fetches the page. For example,
            // pageIndex 2 with pageSize 100 skips 100 items and takes the next 100.
            var count = await source.CountAsync();
            var items = await source.Skip(
                    (pageIndex - 1) * pageSize)
                .Take(pageSize).ToListAsync();
            return new PaginatedList<T>(items, count, pageIndex, pageSize);
        }
    }
}
