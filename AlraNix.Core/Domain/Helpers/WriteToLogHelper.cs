/*
 * Writes bilingual event records to the EventLog table. The shorter overloads fill in defaults and
 * funnel into the overload that takes a data context. The connection-string overloads, sync and
 * async, build the record themselves. Every record is stamped with local time, and both names are
 * cut to fit 99 characters.
 */
using System;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Helpers
{
    public static class WriteToLogHelper
    {

        public static void Log(string errorNameRu, string errorNameEn, string descritionRu, string descriptionEn)
        {
            // Records that come without an explicit type are logged as InternalError.
            Log(errorNameRu, errorNameEn, descritionRu, descriptionEn, EventLogType.InternalError);
        }
        public static void Log(string description)
        {
            // The single text is reused for both names and both descriptions, at Warning level.
            Log(description, description, description, description, EventLogType.Warning);
        }

        public static void Log(string errorNameRu, string errorNameEn, string descritionRu, string descriptionEn, EventLogType type)
        {
            // The context is created here and disposed once the shared overload has saved the
            // record.
            using (var dc = new AlraNixDataContext())
            {
                Log(errorNameRu, errorNameEn, descritionRu, descriptionEn, type, dc);
            }
        }

        /// <summary>
        /// The caller owns dc and keeps it open; the record is saved immediately through
        /// SubmitChanges.
        /// </summary>
        public static void Log(string errorNameRu, string errorNameEn, string descritionRu, string descriptionEn, EventLogType type, AlraNixDataContext dc)
        {
            var record = new EventLog()
            {
                Date = DateTime.Now,
                Name_RU = errorNameRu.Length > 99 ? errorNameRu.Substring(0, 96) + "..." : errorNameRu,
                Name_EN = errorNameEn.Length > 99 ? errorNameEn.Substring(0, 96) + "..." : errorNameEn,
                Description_RU = descritionRu,
                Description_EN = descriptionEn,
                TypeId = (int)type
            };
            dc.EventLog.Add(record);
            dc.SubmitChanges();
        }

        public static void Log(string errorNameRu, string errorNameEn, string descritionRu, string descriptionEn, EventLogType type, string connectionString)
        {
            // Uses its own context bound to the given connection string, disposed after the save.
            using (var dc = new AlraNixDataContext(connectionString))
            {
                var record = new EventLog()
                {
                    Date = DateTime.Now,
                    Name_RU = errorNameRu.Length > 99 ? errorNameRu.Substring(0, 96) + "..." : errorNameRu,
                    Name_EN = errorNameEn.Length > 99 ? errorNameEn.Substring(0, 96) + "..." : errorNameEn,
                    Description_RU = descritionRu,
                    Description_EN = descriptionEn,
                    TypeId = (int)type
                };
                dc.EventLog.Add(record);
                dc.SubmitChanges();
            }
        }

        public static async Task LogAsync(string errorNameRu, string errorNameEn, string descritionRu, string descriptionEn, EventLogType type, string connectionString)
        {
            using (var dc = new AlraNixDataContext(connectionString))
            {
                var record = new EventLog()
                {
                    Date = DateTime.Now,
                    Name_RU = errorNameRu.Length > 99 ? errorNameRu.Substring(0, 96) + "..." : errorNameRu,
                    Name_EN = errorNameEn.Length > 99 ? errorNameEn.Substring(0, 96) + "..." : errorNameEn,
                    Description_RU = descritionRu,
                    Description_EN = descriptionEn,
                    TypeId = (int)type
                };
                dc.EventLog.Add(record);
                // The save is awaited inside the using block so the context stays alive until the
                // write completes.
                await dc.SubmitChangesAsync();
            }
        }
    }
}
