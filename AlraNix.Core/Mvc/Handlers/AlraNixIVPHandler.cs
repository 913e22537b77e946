/*
 * Wraps the base request processing so that a PostgreSQL deadlock, thrown directly or as the
 * direct inner exception, is written to the event log before the exception is rethrown unchanged.
 * Invoke runs ProcessRequest on a thread pool task and awaits it. UseIVPHandler registers the
 * class in the ASP.NET Core pipeline as middleware.
 */
using System;
using Npgsql;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace AlraNix.Mvc.Handlers
{
    /// <summary>
    /// Runs the base request processing, logs PostgreSQL deadlocks to the event log, then rethrows.
    /// </summary>
    public sealed class AlraNixIVPHandler : IVPHandler
    {
        public AlraNixIVPHandler(RequestDelegate next)
        {
            
        }

        public async Task Invoke(HttpContext context)
        {
            // ProcessRequest is synchronous, so Task.Run moves it off the calling thread, and
            // awaiting the task passes any rethrown exception on to whoever called Invoke.
            await Task.Run(() => ProcessRequest(context));
        }

        private String GenerateResponse(HttpContext context)
        {
            // Casting StringValues gives null when the parameter is absent, and String.Format
            // prints null as an empty string.
            String title = (string)context.Request.Query["title"];

            return String.Format("Title of the report: {0}", title);
        }

        private String GetContentType()
        {
            return "text/plain";
        }

        public override void ProcessRequest(HttpContext context)
        {
            try
            {
                base.ProcessRequest(context);
            }
            catch (Exception ex)
            {
                // Only the exception itself and its immediate InnerException are checked; a
                // PostgresException nested any deeper is not found.
                var sqlex = ex as PostgresException ?? ex.InnerException as PostgresException;
                if (sqlex is not null)
                {
                    // 40P01 is PostgreSQL's deadlock_detected.
                    if (sqlex.SqlState == PostgresErrorCodes.DeadlockDetected)
                    {
                        // A new data context is created just for this entry, apart from whatever
                        // context the failed request was using.
                        using var db = new AlraNixDataContext();
                        db.EventLog.Add(new EventLog
                        {
                            Date            = DateTime.Now
                            , TypeId        = (int)Domain.EventLogType.InternalError
                            , Name_EN       = "Deadlock"
                            , Name_RU       = "Deadlock"
                            , Description_EN = $"{sqlex.Message}. {sqlex.StackTrace}"
                            , Description_RU = $"{sqlex.Message}. {sqlex.StackTrace}"
                            
                            
                        });
                        db.SubmitChanges();
                    }
                }

                // A bare throw keeps the original stack trace, so the caller sees the same
                // exception whether or not it was logged.
                throw;
            }
        }

        public static IApplicationBuilder UseIVPHandler(IApplicationBuilder builder)
        {

            // UseMiddleware builds the handler through its constructor and passes in the next
            // RequestDelegate.
            return builder.UseMiddleware<AlraNixIVPHandler>();
        }
    }
}
