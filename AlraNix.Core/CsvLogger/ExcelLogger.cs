/*
 * Collects log values in an in-memory table keyed by a title, with one row per title and one
 * column per named value. It saves the table as a single-sheet Excel workbook under the
 * Agent\ADSync folder of the given path. Callers add values with AddEntry, which creates missing
 * columns and rows on demand, and then call WriteToFile. WriteToFile writes the workbook, deletes
 * files in that folder last written a day or more ago, and empties the rows while keeping the
 * columns. When the debug flag is off, adding columns, adding entries and writing do nothing, and
 * all table access goes through one lock.
 */
using System;
using System.Data;
using System.Linq;
using NPOI.HSSF.UserModel;
using System.IO;

namespace CsvLogger
{
    public class ExcelLogger
    {
        #region Fields

        /// <summary>
        /// Holds one row per title; the Title column is its primary key, so rows are found by title
        /// and a title appears at most once.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        /// <summary>
        /// Guards _dt; the DateTime AddEntry takes it and then calls the string overload, which
        /// takes it again, and this works because a C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object _padlock = new object();
        private bool _isDebug;
        private string _path;
        private string _version;
        #endregion

        #region Constructors

        public ExcelLogger(bool isDebug, string path, string version)
        {
            // Passes no column names, so the table starts with only the Title column; other
            // columns come from AddColumns or AddEntry.
            Init(isDebug, path, version);
        }

        #endregion

        /// <summary>
        /// Initiate Log
        /// </summary>
        /// <param name="isDebug">Is logger enabled</param>
        /// <param name="path">Path to save log file</param>
        /// <param name="version">Version</param>
        /// <param name="columnsNames">Column names for the log</param>
        public void Init(bool isDebug, string path, string version,
            params string[] columnsNames)
        {
            // Title is added first and so is always column 0, which becomes the first column of
            // the sheet.
            _dt.Columns.Add("Title");
            // Names starting with Title are skipped so the key column is not added twice; this
            // also skips names such as TitleDate.
            foreach (string columnName in columnsNames.Where(x => !x.StartsWith("Title")))
            {
                _dt.Columns.Add(columnName);
            }

            _dt.PrimaryKey = new[] { _dt.Columns["Title"] };
            _path = path;
            _version = version;
            _isDebug = isDebug;
        }

        /// <summary>
        /// Add column names
        /// </summary>
        /// <param name="columnsNames">List of columns</param>
        public void AddColumns(params string[] columnsNames)
        {
            // Calls with nothing to add return before taking the lock.
            if (_isDebug == false || columnsNames.Length == 0)
            {
                return;
            }

            lock (_padlock)
            {
                // Existing and empty names are filtered out, so repeating a call with the same
                // names adds nothing.
                foreach (string columnName in columnsNames.Where(columnName => !_dt.Columns.Contains(columnName) && !string.IsNullOrEmpty(columnName)))
                {
                    _dt.Columns.Add(columnName);
                }
            }
        }

        /// <summary>
        /// Add entry for log
        /// </summary>
        /// <param name="title">Title row key</param>
        /// <param name="columnName">Column name to write the value</param>
        /// <param name="entry">DateTime value</param>
        public void AddEntry(string title, string columnName, DateTime entry)
        {
            // MinValue and MaxValue are treated as unset and are not logged.
            if (entry == DateTime.MinValue || entry == DateTime.MaxValue)
            {
                return;
            }

            lock (_padlock)
            {
                // The stored text keeps milliseconds, and because the fields run from year down to
                // milliseconds, the text sorts in time order.
                AddEntry(title, columnName, entry.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
        }

        /// <summary>
        /// Add entry for log
        /// </summary>
        /// <param name="title">Title row key</param>
        /// <param name="columnName">Column name to write the value</param>
        /// <param name="entry">String</param>
        public void AddEntry(string title, string columnName, string entry)
        {
            if (_isDebug == false)
            {
                return;
            }
            // A null or empty title, column or value is ignored rather than stored.
            if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(title)
                || string.IsNullOrEmpty(entry))
            {
                return;
            }

            lock (_padlock)
            {
                // Unlike AddColumns, this creates an unknown column on demand, so entries never
                // need the column declared first.
                if (!_dt.Columns.Contains(columnName))
                {
                    _dt.Columns.Add(columnName);
                }

                // Find searches by the Title primary key, so a title seen before updates its
                // existing row.
                DataRow row = _dt.Rows.Find(title);
                bool isNewRow = false;
                if (row == null)
                {
                    row = _dt.NewRow();
                    row["Title"] = title;
                    // A new row is added only after its value is set, while existing rows are
                    // edited in place.
                    isNewRow = true;
                }

                row[columnName] = entry;
                if (isNewRow)
                {
                    _dt.Rows.Add(row);
                }
            }
        }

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
                //Logger Name

                string sheetName = "AlraNixAgentlog_v_{0} {1}.xls";
                string versionStr;

                versionStr = _version;
                string logName;
                // The name carries the version and the local time to the minute, so two writes
                // within the same minute produce the same name and the later file replaces the
                // earlier one.
                var dt = System.DateTime.Now;
                logName = String.Format(sheetName, versionStr, dt.ToString("d MMM yyyy - HH.mm"));
                HSSFWorkbook wb = new HSSFWorkbook();

                // The same text is used as the sheet name.
                HSSFSheet sheet = (HSSFSheet)wb.CreateSheet(logName);
                sheet.CreateRow(0);

                //Builder columns
                var headerRow = sheet.CreateRow(0);
                // col ends as the number of table columns and bounds each data row, and row starts
                // at 1 because row 0 holds the headers.
                int col = 0;
                int row = 1;

                sheet.SetActive(true);

                foreach (DataColumn column in _dt.Columns)
                {
                    // A column with an empty name gets no header cell and width 0, which hides it;
                    // widths are in 1/256 of a character, so 5000 is about 19 characters.
                    if (!string.IsNullOrEmpty(column.ColumnName))
                    {
                        headerRow.CreateCell(col).SetCellValue(column.ColumnName);
                        sheet.SetColumnWidth(col, 5000);
                    }
                    else
                    {
                        sheet.SetColumnWidth(col, 0);
                    }
                    col++;
                }

                foreach (DataRow dataRow in _dt.Rows)
                {
                    var r = sheet.CreateRow(row);

                    for (int i = 0; i < col; i++)
                    {
                        var v = "N/A";
                        // Cells are read by position, matching the header order, and DBNull or
                        // empty values are written as N/A.
                        if (dataRow[i] != null && !string.IsNullOrEmpty(dataRow[i].ToString()))
                        {
                            v = dataRow[i].ToString();
                        }
                        r.CreateCell(i).SetCellValue(v);
                    }
                    row++;
                }
                // The workbook is serialized into memory first and then written to disk in one
                // call.
                var mStream = new MemoryStream();
                wb.Write(mStream);


                // Agent and then Agent\ADSync are created under _path as needed, since the log
                // always goes to the ADSync folder.
                if (!System.IO.Directory.Exists($@"{_path}\Agent"))
                {
                    System.IO.Directory.CreateDirectory($@"{_path}\Agent");
                }

                if (!System.IO.Directory.Exists($@"{_path}\Agent\{"ADSync"}"))
                {
                    System.IO.Directory.CreateDirectory($@"{_path}\Agent\{"ADSync"}");
                }

                DirectoryInfo di = new DirectoryInfo($@"{_path}\Agent\{"ADSync"}");

                //Delete file older than 24 hours
                foreach (FileInfo file in di.GetFiles())
                {
                    // A file last written 25 hours ago has TotalDays of about 1.04 and is deleted,
                    // while one written 23 hours ago stays. This runs before the new file is
                    // written, so the new file is not removed.
                    DateTime createdDate = file.LastWriteTime;
                    if ((DateTime.Now - createdDate).TotalDays >= 1)
                        file.Delete();
                }

                File.WriteAllBytes($@"{_path}\Agent\{"ADSync"}\{logName}", mStream.ToArray());

                // Clear removes the rows but keeps the columns, so the next file starts with the
                // same headers.
                _dt.Clear();
            }
        }
    }
}
