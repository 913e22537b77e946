/*
 * Builds the main connection string by filling placeholders from environment variables, the
 * virtual path and the current request's database header. The result is cached unless it depends
 * on the request.
 */
using Microsoft.Extensions.Configuration;
using System.Data.Common;
using System.Linq;

namespace AlraNix.Helpers
{
    public static class DataBaseHelper
    {
        private static string _connectionString = string.Empty;

        public static string GetConnectionString()
        {
            if (string.IsNullOrEmpty(_connectionString))
            {
                // Example: "Database={@appprefix}_{@DbName}" with appprefix=crm and DbName=main
                // gives "Database=crm_main". An unset variable removes its placeholder.
                var connectionString = ConfigurationHelper.Configuration.GetConnectionString("AlraNixConnectionString");
                
                var strDb = connectionString?.Replace("{@appprefix}", System.Environment.GetEnvironmentVariable("appprefix"));
                strDb = strDb?.Replace("{@DbName}", System.Environment.GetEnvironmentVariable("DbName"));
                strDb = strDb?.Replace("{@appname}", ConfigurationHelper.ApplicationVirtualPath?.Replace("/", string.Empty) ?? "");
                if (strDb != null && strDb.Contains("{@HeaderDbName}"))
                    strDb = ReplaceHeaderDbName(strDb, AppServicesHelper.GetDbNameFromXHeader());

                // A template holding {@HeaderDbName} is rebuilt from each request's header and is
                // never cached. A missing connection string returns null and is tried again on the
                // next call.
                if(connectionString != null && !connectionString.Contains("{@HeaderDbName}"))
                    _connectionString = strDb;
                return strDb;
            }

            return _connectionString;
        }

        private static string ReplaceHeaderDbName(string connectionString, string dbName)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Keys are copied to a list first because the loop writes to the builder. Only values
            // containing the placeholder change, so the header text ends up inside that key's
            // value.
            foreach (var key in builder.Keys.Cast<string>().ToList())
            {
                if (builder[key] is string value && value.Contains("{@HeaderDbName}"))
                    builder[key] = value.Replace("{@HeaderDbName}", dbName ?? "");
            }
            return builder.ConnectionString;
        }
    }
}
