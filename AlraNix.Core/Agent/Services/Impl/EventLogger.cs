/*
 * Records events as rows in a PostgreSQL "EventLog" table, and collects debug messages in memory
 * to send later as one summary event. Log opens a connection for each call, inserts one row and
 * discards any exception, so callers never see a failure. AddDebugLog queues messages only when
 * debug is enabled. SendDebugLog drains the queue and groups entries by connection string, account
 * and message text. It passes the report back through Log.
 */
using AlraNix.Agent.Services;
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace AlraNix.Agent.Services.Impl
{
    public class EventLogger : IEventLogger
    {
        string _connectionString;
        bool _enableDebug;

        public EventLogger(string connectionString, bool enableDebug)
        {
            _connectionString = connectionString;
            _enableDebug = enableDebug;
        }

        public void Log(string name, string description = null, int type = 0)
        {
            // The single-language overload writes the same name and description to both the RU and
            // EN columns, using the constructor's connection string.
            Log(name, name, description, description, type, _connectionString);
        }

        public void Log(string nameRU, string nameEN, string descriptionRU, string descriptionEN, int type = 0, string connectionString = null)
        {
            try
            {
                // A passed connection string overrides the stored one; an empty result skips the
                // insert.
                connectionString = connectionString ?? _connectionString;
                if (!string.IsNullOrEmpty(connectionString))
                {
                    using (var con = new NpgsqlConnection(connectionString))
                    {
                        con.Open();
                        // Descriptions fall back to the untruncated name because they are filled
                        // before the names are shortened.
                        descriptionRU = descriptionRU ?? nameRU;
                        descriptionEN = descriptionEN ?? nameEN;
                        // Names are capped at 99 characters: a 150-character name becomes its
                        // first 96 characters plus "...".
                        nameRU =  Ellipsis(nameRU ?? "", 99);
                        nameEN = Ellipsis(nameEN ?? "", 99);

                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "insert into  \"EventLog\"(\"Date\",\"Name_RU\",\"Name_EN\",\"Description_RU\", \"Description_EN\",\"TypeId\") values(@Date,@Name_RU,@Name_EN,@Description_RU,@Description_EN,@TypeID)";
                            cmd.Parameters.AddWithValue("@Date", DateTime.Now);
                            cmd.Parameters.AddWithValue("@Name_RU", nameRU);
                            cmd.Parameters.AddWithValue("@Name_EN", nameEN);
                            cmd.Parameters.AddWithValue("@Description_RU", descriptionRU);
                            cmd.Parameters.AddWithValue("@Description_EN", descriptionEN);
                            cmd.Parameters.AddWithValue("@TypeID", type);

                            cmd.ExecuteNonQuery();
                        }
                        con.Close();
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Null, empty or whitespace-only input gives an empty string; otherwise strings over the
        /// limit keep limit minus 3 characters and gain the suffix.
        /// </summary>
        static string Ellipsis(string s, int charsToDisplay)
        {
            if (!string.IsNullOrWhiteSpace(s))
            {
                if (s.Length > charsToDisplay)
                {
                    const string suffix = "...";
                    return s.Substring(0, charsToDisplay - suffix.Length) + suffix;
                }
                else
                {
                    return s;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Masks any Password or Pwd value. If the string cannot be parsed, an empty header is
        /// shown instead of the raw text.
        /// </summary>
        static string HidePassword(string connectionString)
        {
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                foreach (var key in new[] { "Password", "Pwd" })
                    if (builder.ContainsKey(key))
                        builder[key] = "***";
                return builder.ConnectionString;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The queue is static, so every instance shares it, whatever its own debug flag.
        /// </summary>
        static readonly ConcurrentQueue<DebugLog> debugLogs = new ConcurrentQueue<DebugLog>();
        public void AddDebugLog(string message, string connectionString, int? accountId)
        {
            if (_enableDebug)
            {
                var d = new DebugLog()
                {
                    Message = message,
                    ConnectionString = connectionString,
                    AccountId = accountId
                };
                debugLogs.Enqueue(d);
            }
        }

        public void SendDebugLog()
        {
            StringBuilder sb = new StringBuilder();
            // Dequeuing at most the count read here stops producers that add items during the loop
            // from keeping it running; those items wait for the next call.
            var count = debugLogs.Count;
            if (count > 0)
            {
                var items = new List<DebugLog>();
                for (int i = 0; i < count; i++)
                {
                    if (!debugLogs.TryDequeue(out DebugLog result))
                        break;
                    else
                        items.Add(result);
                };
                // This count gives the number of distinct connection strings, while the loop below
                // lists them in the order they first appeared.
                var connections = items.OrderBy(s => s.ConnectionString).GroupBy(s => s.ConnectionString).ToList();
                sb.AppendLine($"Соединений: {connections.Count}\n");
                foreach (var connection in items.GroupBy(s => s.ConnectionString))
                {
                    sb.AppendLine($"---[ {HidePassword(connection.Key)} ]---");
                    foreach (var account in connection.GroupBy(s => s.AccountId))
                    {
                        if (account.Key != null)
                            sb.AppendLine($"---ID: {account.Key} ---");
                        else
                            sb.AppendLine($"--- info ---");

                        foreach (var message in account.GroupBy(s => s.Message))
                        {
                            // Repeated messages print once, with the time of the last one queued.
                            var date = message.LastOrDefault()?.Date;
                            sb.AppendLine($"{date} - {message.Key}");
                        }
                    }
                    sb.AppendLine("---------------------\n");

                }
                items.Clear();
                // A backlog still over 10000 after draining is discarded.
                if (debugLogs.Count > 10000)
                {
                    debugLogs.Clear();
                }
                Log($"Tест работы. ", sb.ToString());
                sb.Clear();
            }

        }

        private class DebugLog
        {
            public string Message { get; set; }
            public string ConnectionString { get; set; }
            public int? AccountId { get; set; }
            /// <summary>
            /// Set when the entry is created, so it records the time it was queued.
            /// </summary>
            public DateTime Date { get; set; } = DateTime.Now;
        }
    }
}
