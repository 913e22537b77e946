/*
 * Throttles API requests per client IP and database, and records each counted request in a
 * separate logging database. Invoke reads the Basic-auth user name, asks CheckRateLimit for a
 * verdict and a log entry, and stores the entry through AddLog. It then either answers 429 or
 * passes the request on. After the response, UpdateLog runs in the background to stamp the end
 * time and status on the stored row. The limit, block length and logging connection are read once
 * in the constructor and shared by every request, while per-client request times live in the
 * memory cache.
 */
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Middleware
{
    public class RequestApiLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<RequestApiLoggingMiddleware> _logger;

        /// <summary>
        /// Per-client lists of request times, keyed by IP and database name; an allowed request
        /// adds a time, and a block stores one future time.
        /// </summary>
        private readonly IMemoryCache _cache;
        
        /// <summary>
        /// Requests allowed per rolling minute; 0, a missing key or an unparsable value turns both
        /// throttling and logging off.
        /// </summary>
        private int limit;
        /// <summary>
        /// Minutes a client stays blocked after reaching the limit; never below 5.
        /// </summary>
        private int blockMinutes;
        /// <summary>
        /// Null or empty disables AddLog and UpdateLog.
        /// </summary>
        private string logConnectionString;
        private string sitePrefix = "";

        public RequestApiLoggingMiddleware(RequestDelegate next, ILogger<RequestApiLoggingMiddleware> logger, IMemoryCache cache, IConfiguration config)
        {

            _next = next;
            _logger = logger;
            _cache = cache;

            int.TryParse(config.GetSection("appSettings:apiRateLimit")["limit"] ?? "0", out limit);
            int.TryParse(config.GetSection("appSettings:apiRateLimit")["blockMinutes"] ?? "60", out blockMinutes);
            // An unparsable value leaves 0, which this raises to 5, as it does any setting from 0
            // to 4.
            blockMinutes = blockMinutes < 5 ? 5 : blockMinutes;
            logConnectionString = config.GetSection("appSettings:apiRateLimit")["logConnectionString"];
            sitePrefix = config.GetSection("appSettings:apiRateLimit")["sitePrefix"] ?? "не задан";

            // A single probe query checks the logging database at startup; if it throws, the
            // connection string is dropped and no request is logged for the life of this
            // middleware instance.
            if (!string.IsNullOrEmpty(logConnectionString))
            {
                try
                {
                    using var dc_logging = new AlraNixDataContext(logConnectionString, false);

                    // проверка подключения
                    dc_logging.ApiLogging.Select(s => s.Id).Take(1).ToList();
                }
                catch
                {
                    logConnectionString = null;
                }
            }
            
        }

        /// <summary>
        /// Returns whether the request may proceed, plus a log entry. It stays at (true, null) when
        /// throttling is off or the path contains "asterisk" in any case, so such requests are
        /// neither counted nor logged.
        /// </summary>
        private (bool, ApiLogging) CheckRateLimit(HttpContext context, string userName)
        {
            ApiLogging apiLog = null;  

            if (context != null && (context.Request == null || !context.Request.Path.Value.ToLower().Contains("asterisk")) && limit > 0)
            {
                var ip = GetIPAddress(context);

                // The database name is part of the key, so one IP gets a separate allowance per
                // database.
                var key = "RateLimit_" + ip + "_" + AppServicesHelper.GetDbNameFromXHeader();
                List<DateTime> list;
                if (!_cache.TryGetValue(key, out list))
                {
                    list = new List<DateTime>();
                }

                //лог
                var log = new ApiLogging() { Date = DateTime.Now, DbName = AppServicesHelper.GetDbNameFromXHeader() };
                log.Query = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}{context.Request.QueryString}";
                log.HttpMethod = context.Request.Method;
                log.Ip = ip;
                log.SitePrefix = sitePrefix;
                log.UserName = userName;
                apiLog = log;


                //Удаление всех просроченных
                list = list.Where(s => (DateTime.Now - s).TotalSeconds <= 60).ToList();


                // The filter above keeps times from the last 60 seconds. A block marker lies in
                // the future, so its negative age always passes that filter. Any future time means
                // the client is still blocked.
                if (list.Any(s => DateTime.Now < s))
                {
                    return (false, apiLog);
                }
                //если в этот момент пришло nn запросов от пользователя - блокируем
                else if (list.Count >= limit)
                {
                    // With limit 3 and allowed requests at 0, 10 and 20 seconds, a fourth request
                    // at 30 seconds finds 3 entries and is refused. The list is then replaced by
                    // one time blockMinutes ahead, cached for the same span.
                    list.Clear();
                    list.Add(DateTime.Now.AddMinutes(blockMinutes));
                    _cache.Set(key, list, TimeSpan.FromMinutes(blockMinutes));

                    _logger.LogInformation($"Rate limit, Ip={ip}, Db={AppServicesHelper.GetDbNameFromXHeader()}, to {DateTime.Now.AddMinutes(blockMinutes):dd.MM.yyyy HH:mm:ss}");

                    return (false, apiLog);
                }
                else
                {
                    // Each allowed request resets the entry to expire one minute from now, so the
                    // stored times are dropped a minute after the client's last allowed request.
                    list.Add(DateTime.Now);

                    _cache.Set(key, list, TimeSpan.FromMinutes(1));
                }

            }

            return (true, apiLog);
        }


        /// <summary>
        /// Inserts the entry into the logging database and returns the id it is given on save.
        /// Returns 0 when logging is off or the insert throws, and Invoke treats 0 as nothing to
        /// update.
        /// </summary>
        public async Task<int> AddLog(ApiLogging log)
        {
            int logId = 0;
            if (!string.IsNullOrWhiteSpace(logConnectionString))
            {
                try
                {
                    using var context = new AlraNixDataContext(logConnectionString, false);
                    context.ApiLogging.Add(log);
                    await context.SaveChangesAsync();
                    logId = log.Id;
                }
                catch { }
            }

            return logId;
        }

        /// <summary>
        /// Sets DateEnd and StatusCode on the stored row. Returns true once the lookup and save ran
        /// without throwing, even if no row had that id. Returns false when logging is off, the id
        /// is not positive, or an exception occurred.
        /// </summary>
        public async Task<bool> UpdateLog(int logId, int statusCode)
        {
            bool updatedNow = false;

            if (!string.IsNullOrWhiteSpace(logConnectionString) && logId > 0)
            {
                try
                {
                    using var context = new AlraNixDataContext(logConnectionString, false);
                    var log = context.ApiLogging.FirstOrDefault(s => s.Id == logId);
                    if (log != null)
                    {
                        log.DateEnd = DateTime.Now;
                        log.StatusCode = statusCode.ToString();
                        await context.SaveChangesAsync();
                    }
                    updatedNow = true;
                }
                catch { }
            }

            return updatedNow;
        }

        public async Task Invoke(HttpContext context)
        {
            var start = DateTime.UtcNow;
            var user = "";
            ApiLogging log = null;
            var logId = 0;
            try
            {
                var authHeader = (string)context.Request.Headers["Authorization"];
                // Only the user name from Basic credentials is used, for the log entry; any other
                // scheme or a malformed value leaves it empty.
                var credentialsArray = authHeader != null && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                    ? UserPassword(authHeader.Substring("Basic ".Length).Trim())
                    : null;
                user = credentialsArray?.Item1 ?? "";

                // проверка 
                bool check = false;
                (check, log) =  CheckRateLimit(context, user);

                // A refused request is written already finished with status 429, since it never
                // reaches the rest of the pipeline.
                if (log != null)
                {
                    //не пропустили
                    log.DateEnd = !check ? DateTime.Now : log.DateEnd;
                    log.StatusCode = !check ? "429" : log.StatusCode;
                    logId = await AddLog(log);
                }

                if (!check)
                {
                    // Resetting the id keeps the finally block from updating the 429 row a second
                    // time.
                    logId = 0;

                    context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    // The text reports a 60-minute block as "1 hour" and any other block length in
                    // minutes.
                    await context.Response.WriteAsync($@"Rate limit exceeded. Try again later.
The limit is {limit} requests per minute.
After exceeding the limit, access is blocked for {(blockMinutes == 60 ? "1 hour" : $"{blockMinutes} min")}.");
                    return;
                }

                await _next(context);
            }
            finally
            {
                var end = DateTime.UtcNow;
                var elapsedMs = end - start;

                // Only requests whose row was stored get an update, so refused requests, unlogged
                // requests and failed inserts are skipped.
                if (logId > 0)
                {
                    // The status is read here, while the request is still active, so the
                    // background task does not touch the HttpContext after the response ends.
                    var statusCode = context.Response.StatusCode;
                    // The update is not awaited, so the logging database never holds up the
                    // response; its exceptions are swallowed.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await UpdateLog(logId, statusCode);
                        }
                        catch { }
                    });
                    
                }                
            }
        }

        /// <summary>
        /// получения имени пользователя и пароля
        /// </summary>
        /// <param name="credentials"></param>
        /// <returns></returns>
        private static Tuple<string, string> UserPassword(string credentials)
        {
            if (credentials != null)
            {
                try
                {
                    // Decodes the Base64 text as UTF-8; invalid Base64 yields null.
                    credentials = Encoding.UTF8.GetString(Convert.FromBase64String(credentials));
                }
                catch (FormatException)
                {
                    return null;
                }
                int separator = credentials.IndexOf(':');
                // Splits at the first colon, so a password may contain colons, while an empty user
                // name gives null. For "User:pa:ss" the result is ("user", "pa:ss").
                if (separator > 0)
                {

                    string name = credentials.Substring(0, separator).Trim().ToLower();
                    string password = credentials.Substring(separator + 1).Trim();

                    return Tuple.Create(name, password);
                }
            }

            return null;
        }

        /// <summary>
        /// Получение ip-адреса
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private static string GetIPAddress(HttpContext context)
        {
            var _request = context.Request;

            // Proxy headers win over the socket address and are checked in a fixed order:
            // CF-CONNECTING-IP, X-Real-IP, Forwarded, X-Forwarded-For.
            if (!string.IsNullOrWhiteSpace(_request.Headers["CF-CONNECTING-IP"].ToString()))
            {
                return _request.Headers["CF-CONNECTING-IP"].ToString();
            }

            var header = (string)_request.Headers["X-Real-IP"];
            if (!string.IsNullOrEmpty(header))
                return header;

            // Forwarded and X-Forwarded-For are returned whole, so a list of several hops becomes
            // part of the cache key as one string.
            header = (string)_request.Headers["Forwarded"];
            if (!string.IsNullOrEmpty(header))
                return header;

            header = (string)_request.Headers["X-Forwarded-For"];
            if (!string.IsNullOrEmpty(header))
                return header;

            // Null when the connection has no remote address.
            return _request.HttpContext.Connection?.RemoteIpAddress?.ToString();
        }
    }
}
