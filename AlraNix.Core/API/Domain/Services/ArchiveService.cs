/*
 * Sets or clears an archive flag on rows of the User, Company, Service and Asset tables, with one
 * method per table and the same steps in each. A method reads an Ids array and an optional
 * IsArchive flag from a dynamic request object, builds a raw SQL UPDATE on the context's database
 * connection with one parameter per id, and runs it. A missing or empty id list gives false, 1000
 * or more ids throw, and an error while running the command gives false. Each method closes the
 * connection when it finishes, so calls share no state.
 */
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public class ArchiveService : BaseService, IArchiveService
    {
        [Authorize(Roles = "editusers")]
        public bool UpdateUsers(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, dynamic arcUserEdit)
        {
            var identity = principal.Identity;
            // A missing or null IsArchive means archive, so a request with only Ids archives those
            // rows; false restores them.
            bool isArchive = arcUserEdit.IsArchive ?? true;
            System.Data.Common.DbCommand cmd = alraNixDataContext.Database.GetDbConnection().CreateCommand();
            cmd.Parameters.AddWithValue("@IsArchive", isArchive);
            // Ids must come in as a JSON array; any other shape fails the cast, gives null and
            // makes the method return false without touching the database.
            JArray Ids = arcUserEdit.Ids as JArray;
            if (Ids == null || !Ids.Any())
            {
                return false;
            }
            List<string> idsParams = new List<string>();
            int rowNumber = 0;
            // The limit is checked before any SQL runs, so 999 ids are accepted and 1000 throw,
            // and the exception is not turned into false because it is outside the try.
            if (Ids.Count < 1000)
            {
                foreach (var id in Ids)
                {
                    // Each id gets its own numbered placeholder; for Ids [5,7,9] the names are
                    // @UserIds0, @UserIds1 and @UserIds2, and the list is later joined into the IN
                    // clause.
                    idsParams.Add($"@UserIds{rowNumber}");
                    // The cast to int happens outside the try, so a non-numeric id propagates as
                    // an exception rather than a false result.
                    cmd.Parameters.AddWithValue(idsParams[rowNumber], (int)id);
                    rowNumber++;
                }
            }
            else
            {
                throw new Exception("Количество идентификаторов не должно превышать 1000");
            }

            // Only placeholder names go into the SQL text; for [5,7,9] it ends with in
            // (@UserIds0,@UserIds1,@UserIds2), and the values travel as parameters.
            cmd.CommandText = "UPDATE \"User\" SET \"IsArchive\"=@IsArchive WHERE \"Id\" in (" + string.Join(",", idsParams) + ")";
            try
            {
                // The connection comes from the data context and may already be open, so it is
                // opened only when needed.
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                    cmd.Connection.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Database errors are swallowed and reported only as false.
                return false;
            }
            finally
            {
                // The connection is closed whether the update succeeded, failed, or the connection
                // was already open before this call.
                cmd.Connection.Close();
            }

            // The row count from ExecuteNonQuery is not checked, so true is returned even when no
            // id matched a row.
            return true;
        }

        [Authorize(Roles = "editusers")]
        public bool UpdateCompanies(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, dynamic arcCompanyEdit)
        {
            var identity = principal.Identity;
            // The id array is built from the request before the null and empty check below, so
            // this conversion runs on whatever Ids holds.
            int[] CompanyIds = ObjectHelpers.DynamicToInt32Array(arcCompanyEdit.Ids);
            bool isArchive = arcCompanyEdit.IsArchive ?? true;

            System.Data.Common.DbCommand cmd = alraNixDataContext.Database.GetDbConnection().CreateCommand();
            cmd.Parameters.AddWithValue("@IsArchive", isArchive);

            JArray Ids = arcCompanyEdit.Ids as JArray;
            if (Ids == null || !Ids.Any())
            {
                return false;
            }

            // The comma-joined id string is added as a parameter, but the SQL text below filters
            // only on the numbered placeholders.
            cmd.Parameters.AddWithValue("@CompanyIds", String.Join(",", CompanyIds));

            List<string> idsParams = new List<string>();
            int rowNumber = 0;
            if (Ids.Count < 1000)
            {
                foreach (var id in Ids)
                {
                    idsParams.Add($"@UserIds{rowNumber}");
                    cmd.Parameters.AddWithValue(idsParams[rowNumber], (int)id);
                    rowNumber++;
                }
            }
            else
            {
                throw new Exception("Количество идентификаторов не должно превышать 1000");
            }

            // The update runs on the Company table with the same numbered placeholders as the user
            // method.
            cmd.CommandText = "UPDATE Company SET \"IsArchive\"=@IsArchive WHERE \"Id\" in (" + string.Join(",", idsParams) + ")";
            try
            {
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                    cmd.Connection.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                cmd.Connection.Close();
            }

            return true;
        }

        /// <summary>
        /// Same steps as UpdateCompanies, applied to the Service table under the editservices role.
        /// </summary>
        [Authorize(Roles = "editservices")]
        public bool UpdateServices(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, dynamic arcServiceEdit)
        {
            var identity = principal.Identity;
            int[] ServiceIds = ObjectHelpers.DynamicToInt32Array(arcServiceEdit.Ids);
            bool isArchive = arcServiceEdit.IsArchive ?? true;

            System.Data.Common.DbCommand cmd = alraNixDataContext.Database.GetDbConnection().CreateCommand();
            cmd.Parameters.AddWithValue("@IsArchive", isArchive);

            JArray Ids = arcServiceEdit.Ids as JArray;
            if (Ids == null || !Ids.Any())
            {
                return false;
            }

            // The joined id string is added as a parameter that the SQL below does not reference.
            cmd.Parameters.AddWithValue("@ServiceIds", String.Join(",", ServiceIds));

            List<string> idsParams = new List<string>();
            int rowNumber = 0;
            if (Ids.Count < 1000)
            {
                foreach (var id in Ids)
                {
                    idsParams.Add($"@UserIds{rowNumber}");
                    cmd.Parameters.AddWithValue(idsParams[rowNumber], (int)id);
                    rowNumber++;
                }
            }
            else
            {
                throw new Exception("Количество идентификаторов не должно превышать 1000");
            }

            // Only IsArchive and the numbered placeholders appear in this statement.
            cmd.CommandText = "UPDATE Service SET \"IsArchive\"=@IsArchive WHERE \"Id\" in (" + string.Join(",", idsParams) + ")";
            try
            {
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                    cmd.Connection.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                cmd.Connection.Close();
            }

            return true;
        }

        /// <summary>
        /// Same steps as UpdateCompanies, applied to the Asset table under the editassets role.
        /// </summary>
        [Authorize(Roles = "editassets")]
        public bool UpdateAssets(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, dynamic arcAssetEdit)
        {
            var identity = principal.Identity;
            int[] AssetIds = ObjectHelpers.DynamicToInt32Array(arcAssetEdit.Ids);
            bool isArchive = arcAssetEdit.IsArchive ?? true;

            System.Data.Common.DbCommand cmd = alraNixDataContext.Database.GetDbConnection().CreateCommand();
            cmd.Parameters.AddWithValue("@IsArchive", isArchive);

            JArray Ids = arcAssetEdit.Ids as JArray;
            if (Ids == null || !Ids.Any())
            {
                return false;
            }

            cmd.Parameters.AddWithValue("@AssetIds", String.Join(",", AssetIds));

            List<string> idsParams = new List<string>();
            int rowNumber = 0;
            // Same limit as the other methods: fewer than 1000 ids, or an exception before any SQL
            // runs.
            if (Ids.Count < 1000)
            {
                foreach (var id in Ids)
                {
                    idsParams.Add($"@UserIds{rowNumber}");
                    cmd.Parameters.AddWithValue(idsParams[rowNumber], (int)id);
                    rowNumber++;
                }
            }
            else
            {
                throw new Exception("Количество идентификаторов не должно превышать 1000");
            }

            // The statement changes only the IsArchive column of the listed Asset rows.
            cmd.CommandText = "UPDATE Asset SET \"IsArchive\"=@IsArchive WHERE \"Id\" in (" + string.Join(",", idsParams) + ")";
            try
            {
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                    cmd.Connection.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // A failed update returns false, and the finally block still closes the
                // connection.
                return false;
            }
            finally
            {
                cmd.Connection.Close();
            }

            return true;
        }
    }
}
