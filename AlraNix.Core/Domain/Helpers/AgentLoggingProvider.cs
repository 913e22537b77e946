/*
 * Writes Error and Critical agent log messages to a PostgreSQL table through Npgsql. The provider
 * only holds a connection string and passes it to a new AgentDatabaseLogger on each CreateLogger
 * call, ignoring the category name. Each logged message opens its own connection, inserts one row
 * and closes it. Nothing is written for lower levels, for an empty connection string, or when the
 * database call fails.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using System;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Provider для логинга агента
    /// </summary>
    public class AgentLoggingProvider : ILoggerProvider
    {
        private readonly string _connectionString;

        public AgentLoggingProvider(string connectionString)
        {
            _connectionString = connectionString;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new AgentDatabaseLogger(_connectionString);
        }

        public void Dispose()
        {
        }

        public class AgentDatabaseLogger : ILogger
        {
            private readonly string _connectionString;

            public AgentDatabaseLogger(string connectionString)
            {
                _connectionString = connectionString;
            }

            /// <summary>
            /// Only Error and Critical pass. Log checks this first, so Trace through Warning never
            /// reach the database.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel == LogLevel.Error || logLevel == LogLevel.Critical;
            }

            /// <summary>
            /// Логирование данных
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }
                try
                {
                    if (!string.IsNullOrEmpty(_connectionString))
                    {
                        using (NpgsqlConnection con = new NpgsqlConnection(_connectionString))
                        {
                            con.Open();
                            using (NpgsqlCommand cmd = con.CreateCommand())
                            {
                                // The IP column gets the fixed text agent. The CurrentUrl column
                                // gets the connection string rebuilt with its password cleared, so
                                // the row names the database the agent used but carries no
                                // password.
                                const string remoteIpAddress = "agent";
                                var url = new NpgsqlConnectionStringBuilder(_connectionString) { Password = null }.ToString();
                                cmd.CommandText = "insert into  \"ElvetixLog\"(\"Timestamp\",\"TypeId\",\"Message\",\"StackTrace\", \"InnerExceptionMessage\",\"UserId\",\"IP\",\"CurrentUrl\") values(@timestamp,@typeid,@Message,@StackTrace,@InnerExceptionMessage,@userId,@remoteIpAddress,@url)";
                                cmd.Parameters.AddWithValue("@timestamp", DateTime.Now);
                                // The level is stored as its enum number, so with the standard
                                // LogLevel values an error row gets 4 and a critical row gets 5.
                                cmd.Parameters.AddWithValue("@typeid", (byte)logLevel);
                                // When there is an exception, its message is placed before the
                                // formatted text, and Ellipsis caps the whole at 499 characters.
                                // The stack trace is stored uncut.
                                cmd.Parameters.AddWithValue("@Message", Ellipsis((exception != null ? exception.Message + ". " : "") + formatter(state, exception), 499));
                                cmd.Parameters.AddWithValue("@StackTrace", exception?.StackTrace ?? "");
                                cmd.Parameters.AddWithValue("@InnerExceptionMessage", Ellipsis(exception?.InnerException?.Message ?? "", 499));
                                cmd.Parameters.AddWithValue("@remoteIpAddress", remoteIpAddress);
                                cmd.Parameters.AddWithValue("@url", url);
                                // UserId is always SQL NULL for these rows.
                                cmd.Parameters.AddWithValue("@userId", DBNull.Value);

                                cmd.ExecuteNonQuery();
                            }
                            con.Close();
                        }
                    }
                }
                catch //если возникла ошибка при записи данных в лог то просто игнорируем их, чтобы не нарушать работу системы при перегрузках
                {
                }
            }

            /// <summary>
            /// Text longer than charsToDisplay is cut to exactly charsToDisplay characters. With
            /// 499, a 600-character text becomes its first 496 characters plus three dots. Null,
            /// empty or whitespace-only input returns an empty string.
            /// </summary>
            private static string Ellipsis(string s, int charsToDisplay)
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    return s.Length > charsToDisplay ? s.Substring(0, charsToDisplay - 3) + "..." : s;
                }
                return string.Empty;
            }

            /// <summary>
            /// Scopes are not supported: the returned object does nothing on Dispose, and scope
            /// state never reaches the table.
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
