/*
 * Records per-connection values in an in-memory table keyed by connection string, with one row per
 * connection and one column per named value. It saves the table as a semicolon-separated CSV file
 * under Agent\<thread name> in the given path. Columns must be declared through Init or AddColumns
 * before AddEntry will store anything in them. CalculateDuration reads two stored timestamps from
 * a row and writes their difference back through AddEntry. WriteToFile builds the text, deletes
 * files in the target folder last written a day or more ago, writes the new file and clears the
 * rows but keeps the columns; every step that touches the table runs under one lock.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace CsvLogger
{
    public class Logger
    {
        #region Fields

        /// <summary>
        /// ConnectionString is the primary key column, so Rows.Find locates a row by connection
        /// string and each connection string appears at most once.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        private readonly object _padlock = new object();
        private bool _isDebug;
        private string _path;
        private string _version;
        /// <summary>
        /// Names the subfolder under Agent where this logger's files go, so loggers with different
        /// names keep separate folders and separate cleanup.
        /// </summary>
        private string _threadName;
        #endregion

        #region Constructors

        public Logger(bool isDebug, string path, string version,
            string threadName)
        {
            // No column names are passed, so only ConnectionString exists until AddColumns runs,
            // and AddEntry drops values for columns not yet added.
            Init(isDebug, path, version, threadName);
        }

        #endregion

        /// <summary>
        /// Initiate Log
        /// </summary>
        /// <param name="isDebug">Is logger enabled</param>
        /// <param name="path">Path to save log file</param>
        /// <param name="version">Version</param>
        /// <param name="threadName">Relative for Log C# Agent</param>
        /// <param name="columnsNames">Column names for the log</param>
        public void Init(bool isDebug, string path, string version, string threadName,
            params string[] columnsNames)
        {
            _dt.Columns.Add("ConnectionString");
            // Names starting with ConnectionString are skipped so the key column is not added
            // twice.
            foreach (string columnName in columnsNames.Where(x => !x.StartsWith("ConnectionString")))
            {
                _dt.Columns.Add(columnName);
            }

            _dt.PrimaryKey = new[] { _dt.Columns["ConnectionString"] };
            _path = path;
            _version = version;
            _isDebug = isDebug;
            _threadName = threadName;
        }

        /// <summary>
        /// Add column names
        /// </summary>
        /// <param name="columnsNames">List of columns</param>
        public void AddColumns(params string[] columnsNames)
        {
            if (_isDebug == false || columnsNames.Length == 0)
            {
                return;
            }

            lock (_padlock)
            {
                // Existing and empty names are filtered out, so repeating the same names is
                // harmless.
                foreach (string columnName in columnsNames.Where(columnName => !_dt.Columns.Contains(columnName) && !string.IsNullOrEmpty(columnName)))
                {
                    _dt.Columns.Add(columnName);
                }
            }
        }

        public void CalculateDuration(string connectionString, string columnName1, string columnName2, string writeColumnName)
        {
            // Every column involved must already exist, because this method never creates columns
            // and returns silently otherwise.
            if (_isDebug == false || string.IsNullOrEmpty(columnName1) ||
                string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(writeColumnName) ||
                string.IsNullOrEmpty(columnName2) || !_dt.Columns.Contains(columnName1) || !_dt.Columns.Contains(columnName2) || !_dt.Columns.Contains(writeColumnName)
                )
            {
                return;
            }
            lock (_padlock)
            {
                var row = _dt.Rows.Find(connectionString);
                if (row == null)
                {
                    return;
                }
                // Unset cells hold DBNull, whose empty text fails to parse below, so they also end
                // in the early return.
                if (row[columnName1] == null || row[columnName2] == null)
                {
                    return;
                }
                DateTime date1;
                // A failed parse leaves MinValue, which the check below turns into a silent
                // return, so both cells must hold text DateTime.TryParse accepts.
                DateTime.TryParse(row[columnName1].ToString(), out date1);
                DateTime date2;
                DateTime.TryParse(row[columnName2].ToString(), out date2);
                if (date1 == DateTime.MinValue || date1 == DateTime.MaxValue
                    || date2 == DateTime.MinValue || date2 == DateTime.MaxValue)
                {
                    return;
                }
                // date1 is the start and date2 the end, and the result goes into writeColumnName
                // of the same row.
                TimeSpan difference = date2 - date1;
                // Total minutes, seconds and zero-padded milliseconds are written, so 1h 2m 5.007s
                // becomes "62:5.007".
                AddEntry(connectionString, writeColumnName, $"{(int)difference.TotalMinutes}:{difference.Seconds}.{difference.Milliseconds:D3}");
            }
        }
        #region AddEntry
        /// <summary>
        /// Add entry for log
        /// </summary>
        /// <param name="connectionString">connectionString row key</param>
        /// <param name="columnName">Column name to write the value</param>
        /// <param name="entry">DateTime value</param>
        public void AddEntry(string connectionString, string columnName, DateTime entry)
        {
            // MinValue and MaxValue are treated as unset and are not logged.
            if (entry == DateTime.MinValue || entry == DateTime.MaxValue)
            {
                return;
            }

            lock (_padlock)
            {
                // The millisecond-precision text is what CalculateDuration later parses back into
                // a DateTime.
                AddEntry(connectionString, columnName, entry.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
        }

        /// <summary>
        /// Add entry for log
        /// </summary>
        /// <param name="connectionString">Connection string row key</param>
        /// <param name="columnName">Column name to write the value</param>
        /// <param name="entry">String</param>
        public void AddEntry(string connectionString, string columnName, string entry)
        {
            if (_isDebug == false)
            {
                return;
            }
            // Unlike ExcelLogger, a value for an unknown column is dropped instead of creating the
            // column.
            if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(connectionString)
                || string.IsNullOrEmpty(entry) || !_dt.Columns.Contains(columnName))
            {
                return;
            }
            lock (_padlock)
            {
                // A connection string seen before updates its existing row.
                var row = _dt.Rows.Find(connectionString);
                bool isNewRow = false;
                if (row == null)
                {
                    row = _dt.NewRow();
                    row["ConnectionString"] = connectionString;
                    isNewRow = true;
                }

                row[columnName] = entry;
                if (isNewRow)
                {
                    _dt.Rows.Add(row);
                }
            }
        }
        #endregion

        /// <summary>
        /// Write log
        /// </summary>
        public void WriteToFile()
        {
            if (_isDebug == false)
            {
                return;
            }
            lock (_padlock)
            {
                // The header line is the column names joined by semicolons, with ConnectionString
                // first.
                StringBuilder sb = new StringBuilder();
                foreach (DataColumn dc in _dt.Columns)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(";");
                    }
                    sb.Append(dc.ColumnName);
                }
                // Each row starts on a new line and lists its cells in column order.
                foreach (DataRow dataRow in _dt.Rows)
                {
                    sb.Append(Environment.NewLine);
                    bool isFirst = true;
                    foreach (DataColumn column in _dt.Columns)
                    {
                        if (isFirst == false)
                        {
                            sb.Append(";");
                        }
                        // DBNull or empty cells are written as N/A.
                        var v = "N/A";
                        if (dataRow[column] != null && !string.IsNullOrEmpty(dataRow[column].ToString()))
                        {
                            v = dataRow[column].ToString();
                            DateTime d;
                            // Any value that parses as a date or time is rewritten as minutes,
                            // seconds and tenths, so a stored time ending 14:05:09.123 becomes
                            // 05:09.1 and its date and hour are dropped.
                            DateTime.TryParse(dataRow[column].ToString(), out d);
                            if (d != DateTime.MinValue && d != DateTime.MaxValue)
                            {
                                v = d.ToString("mm:ss.f");
                            }
                            // Semicolons in the connection string become # so the key cell is not
                            // split into extra CSV fields.
                            if (column.ColumnName == "ConnectionString")
                            {
                                v = v.Replace(";", "#");
                            }
                        }
                        sb.Append(v);
                        isFirst = false;
                    }
                }


                if (!Directory.Exists($@"{_path}\Agent"))
                {
                    Directory.CreateDirectory($@"{_path}\Agent");
                }

                // Each thread name gets its own folder under Agent, created as needed.
                if (!Directory.Exists($@"{_path}\Agent\{_threadName}"))
                {
                    Directory.CreateDirectory($@"{_path}\Agent\{_threadName}");
                }

                DirectoryInfo di = new DirectoryInfo($@"{_path}\Agent\{_threadName}");

                //Delete file older than 24 hours
                foreach (FileInfo file in di.GetFiles())
                {
                    // A file last written 25 hours ago has TotalDays of about 1.04 and is deleted,
                    // while one written 23 hours ago stays. This runs before the new file is
                    // written, so the new file is kept.
                    DateTime createdDate = file.LastWriteTime;
                    if ((DateTime.Now - createdDate).TotalDays >= 1)
                        file.Delete();
                }

                // The name has minute resolution, so a second write within the same minute
                // replaces the first file.
                File.WriteAllText(
                    $@"{_path}\Agent\{_threadName}\AlraNixAgentlog_v_{_version} {DateTime.Now.ToString("d MMM yyyy - HH.mm")}.csv",
                    sb.ToString());

                // Clear removes the rows but keeps the columns, so entries added afterwards fill a
                // fresh set of rows under the same headers.
                _dt.Clear();
            }
        }
    }
}
