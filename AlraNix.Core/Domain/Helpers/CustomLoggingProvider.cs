/*
 * Provides loggers that store only Error and Critical entries as rows in a PostgreSQL table,
 * opening a fresh connection for each entry. When an HTTP context exists, each row is tagged with
 * the current request's user id, remote IP and path. Every failure while writing is swallowed, so
 * logging never throws back into the caller.
 */
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;

namespace AlraNix.Domain.Helpers
{
    public class CustomLoggingProvider : ILoggerProvider
    {
        /// <summary>
        /// The category name is ignored; each call returns a new stateless logger, which is why
        /// Dispose has nothing to release.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new DatabaseLogger();
        }
        public void Dispose()
        { }

        public class DatabaseLogger : ILogger
        {
            public DatabaseLogger() { }

            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel == LogLevel.Error || logLevel == LogLevel.Critical;
            }

            public void Log<TState> (LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Checked again here because Log may be called without a prior IsEnabled check;
                // lower levels are dropped.
                if (!IsEnabled(logLevel))
                {
                    return;
                }

                try
                {
                    var dataBaseConnection = DataBaseHelper.GetConnectionString();

                    // Without a connection string nothing is written and no error is raised.
                    if (!String.IsNullOrEmpty(dataBaseConnection))
                    {
                        using (NpgsqlConnection conn = new NpgsqlConnection(dataBaseConnection))
                        {
                            conn.Open();

                            using (NpgsqlCommand SQLcommand = conn.CreateCommand())
                            {
                                // Null when there is no current context or when the principal or
                                // identity is not of the app's own types; it is then stored as
                                // NULL below.
                                var userId = ((AppServicesHelper.HttpContext_Current?.User as IAlraNixPrincipal)?.Identity as IAlraNixIdentity)?.Id;
                                var remoteIpAddress = AppServicesHelper.HttpContext_Current?.Connection?.RemoteIpAddress?.ToString() ?? "";
                                var url = AppServicesHelper.HttpContext_Current?.Request?.Path.ToString() ?? "";

                                SQLcommand.CommandText = "insert into  \"ElvetixLog\"(\"Timestamp\",\"TypeId\",\"Message\",\"StackTrace\", \"InnerExceptionMessage\",\"UserId\",\"IP\",\"CurrentUrl\") values(@timestamp,@typeid,@Message,@StackTrace,@InnerExceptionMessage,@userId,@remoteIpAddress,@url)";

                                SQLcommand.Parameters.AddWithValue("@timestamp", DateTime.Now);
                                // Stores the numeric level, so rows carry 4 for Error and 5 for
                                // Critical.
                                SQLcommand.Parameters.AddWithValue("@typeid", (byte)logLevel);
                                // When an exception is given, its message plus ". " comes before
                                // the formatted text; the combined string is capped at 499
                                // characters, while the stack trace below is stored in full.
                                SQLcommand.Parameters.AddWithValue("@Message", Ellipsis((exception != null ? exception?.Message + ". " : "") + formatter(state, exception), 499));
                                SQLcommand.Parameters.AddWithValue("@StackTrace", exception?.StackTrace ?? "");
                                SQLcommand.Parameters.AddWithValue("@InnerExceptionMessage", Ellipsis(exception?.InnerException?.Message ?? "", 499));
                                SQLcommand.Parameters.AddWithValue("@remoteIpAddress", remoteIpAddress);
                                SQLcommand.Parameters.AddWithValue("@url", url);

                                if (userId != null)
                                {
                                    SQLcommand.Parameters.AddWithValue("@userId", userId);
                                }
                                else
                                {
                                    SQLcommand.Parameters.AddWithValue("@userId", DBNull.Value);
                                }


                                SQLcommand.ExecuteNonQuery();
                            }
                            conn.Close();
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// A string over the limit keeps its first (limit minus 3) characters plus "...", so a
            /// 600-character message at 499 becomes 496 characters and the dots, 499 in all; null
            /// or whitespace-only input becomes the empty string.
            /// </summary>
            private static string Ellipsis(string s, int charsToDisplay)
            {
                if (!String.IsNullOrWhiteSpace(s))
                {
                    if (s.Length > charsToDisplay)
                    {
                        return s.Substring(0, charsToDisplay - 3) + "...";
                    }
                    return s;
                }
                return String.Empty;
            }

            /// <summary>
            /// Scopes are accepted but not recorded.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state)
            {
                return new NoopDisposable();
            }

            private class NoopDisposable : IDisposable
            {
                public void Dispose()
                {
                }
            }
        }
    }
}
