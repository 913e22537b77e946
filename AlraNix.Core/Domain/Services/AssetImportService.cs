/*
 * Imports assets of one asset type from an Excel sheet and builds the matching blank template.
 * GetTemplate writes the header row that ParseExcel later reads back by name. ParseExcel checks
 * every row into details.Rows and can archive or delete assets of the type that are missing from
 * the sheet. It then turns each pending row into an asset whose field values are kept as XML, and
 * writes them in batches of up to 100. BulkInsertOrUpdate, BulkDelete and BulkArhive each run in
 * their own transaction, roll back on failure or when details.IsNotImport is set, record per-row
 * status and counters on the shared AssetImportDetails, and clear the list they receive.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using AlraNix.Domain.Models;
using System.Net.Mail;
using System.Linq;
using OfficeOpenXml;
using System.Text;
using AlraNix.Common.Helpers;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using System.Xml.Linq;
using OfficeOpenXml.Style;
using Microsoft.AspNetCore.Mvc.Routing;
using AlraNix.Security;
using EFCore.BulkExtensions;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Its only state is the injected context, which only the cache methods use; GetTemplate,
    /// ParseExcel and the bulk methods work on contexts that are passed in or created inside.
    /// </summary>
    public class AssetImportService
    {

        #region CacheKeyConst

        /// <summary>
        /// Key of the per-row message column that ParseExcel adds next to the sheet's own columns;
        /// error texts from every step are written into it.
        /// </summary>
        private const string MessageColumnNameConst = "Message";

        /// <summary>
        /// One cache key shared by GetDetails, SetDetails and RemoveDetails, so every call reads,
        /// writes or clears the same entry.
        /// </summary>
        private const string CacheKeyConst = "assetImportFromExcel";

        private AlraNixDataContext _dc;

        public AssetImportService(AlraNixDataContext dc)
        {
            _dc = dc;
        }

        public AssetImportDetails GetDetails()
        {
            return _dc.GetCacheByCacheKey<AssetImportDetails>(CacheKeyConst);
        }

        public void SetDetails(AssetImportDetails details)
        {
            // Stores details under the shared key with a 60-minute expiry.
            _dc.SetCacheByCacheKey(CacheKeyConst, details, TimeSpan.FromMinutes(60));
        }

        public void RemoveDetails()
        {
            _dc.ClearCacheByCacheKey(CacheKeyConst);
        }

        /// <summary>
        /// Builds an .xlsx template for asset type id and returns it as a stream the caller owns.
        /// Its headers are the keys ParseExcel reads: InventoryNumber, Description and Owner in
        /// bold, then one plain column per field of the type.
        /// </summary>
        public async Task<MemoryStream> GetTemplate(AlraNixDataContext dc, int id)
        {
            // File fields get no column, matching ParseExcel, which never stores file values;
            // ordering by Id fixes the column order.
            var assetTypeFields = await dc.AssetTypeFields.Where(x => x.TypeId == id && x.FieldTypeId != (int)FieldType.File).OrderBy(s => s.Id).ToListAsync();
            MemoryStream ms = new MemoryStream();

            using (var pck = new OfficeOpenXml.ExcelPackage())
            {
                ExcelWorksheet ws = pck.Workbook.Worksheets.Add("assets");
                int rowIndex = 1;
                int colIndex = 1;

                FillCells(ws, rowIndex, colIndex, rowIndex, colIndex, "InventoryNumber", true);
                colIndex++;

                FillCells(ws, rowIndex, colIndex, rowIndex, colIndex, "Description", true);
                colIndex++;

                // colIndex is 3 here, and the loop increments before each write, so field columns
                // start at 4.
                FillCells(ws, rowIndex, colIndex, rowIndex, colIndex, "Owner", true);

                foreach (AssetTypeField field in assetTypeFields)
                {
                    colIndex++;
                    FillCells(ws, rowIndex, colIndex, rowIndex, colIndex, field.Name, false);
                }

                // ws.Dimension covers every written cell, so this walks columns 1 to the last
                // header; AutoFit sizes each column to its text, and widths below 30 are raised to
                // 30.
                foreach (var column in Enumerable.Range(1, ws.Dimension.End.Column).Select(ws.Column))
                {
                    column.AutoFit();
                    if (column.Width < 30)
                    {
                        column.Width = 30;
                    }
                }

                // The stream outlives the package, which is disposed when the using block ends;
                // rewinding to 0 lets the caller read the saved workbook from its start.
                pck.SaveAs(ms);
                ms.Position = 0;
            }

            // Awaiting a completed task simply hands back ms.
            return await Task.FromResult(ms);
        }
        /// <summary>
        /// Writes text into the top-left cell of the range (i1,j1)-(i2,j2), sets bold from
        /// isHeader, turns off wrapping, merges the range when asked and draws thin borders on all
        /// four sides. Every call from GetTemplate passes a single cell with merge left false.
        /// </summary>
        private void FillCells(ExcelWorksheet ws, int i1, int j1, int i2, int j2, string text, bool isHeader = false, bool merge = false)
        {
            using (var cells = ws.Cells[i1, j1, i2, j2])
            {
                cells.Style.Font.Bold = isHeader;
                cells.Style.WrapText = false;
                if (merge)
                {
                    cells.Merge = true;
                }
                ws.Cells[i1, j1].Value = text;
                cells.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                cells.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                cells.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                cells.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }
        }

        #endregion

        /// <summary>
        /// Заполняет список активов из импорт файда
        /// </summary>
        /// <param name="stream">Входной файл</param>
        public async Task ParseExcel(Stream stream, string connString, AssetImportDetails details, IAlraNixPrincipal principal)
        {
            // Runs the whole import on a new context built from connString and writes all
            // progress, per-row status and counters into details. Failures are reported through
            // details.ErrorMessage instead of being thrown, and details.EndAt is set on every
            // exit.
            IAlraNixIdentity identity = principal.Identity as IAlraNixIdentity;
            try
            {
                using (AlraNixDataContext dcImport = new AlraNixDataContext(connString))
                {
                    dcImport.CommandTimeout = 600000;
                    // Loads the type, all its fields and its non-archived combo box options, with
                    // each option's name in the current language; Select cells are matched against
                    // these names later.
                    AssetType assetType = await dcImport.AssetTypes.FirstOrDefaultAsync(x => x.Id == details.AssetTypeId);
                    List<AssetTypeField> assetTypeFields = await dcImport.AssetTypeFields.Where(s => s.TypeId == details.AssetTypeId).ToListAsync();
                    var assetTypeFieldComboBoxesList = (await dcImport.AssetTypeFieldComboBoxes.Where(p => p.IsArchive == false && p.AssetTypeField.AssetType.Id == details.AssetTypeId)
                        .Select(s => new { s.Id, s.FieldId, Name = s.Name.Trim().ToLower(), s.NameXmlMapped }).ToListAsync())
                        .Select(s => new { s.Id, s.FieldId, Name = LINQHelper.GetCurrentLanguageText(s.NameXmlMapped.ToXElement()) }).ToList();

                    // A missing type throws into the outer catch, which moves the message into
                    // details.ErrorMessage.
                    if (assetType == null)
                        throw new Exception(ResourceHelper.GeneralResource("Asset.TypeNotFound"));

                    bool isUniqueIdentificator = false;
                    // Uniqueness checks of inventory numbers are on only when the
                    // UniqueIdentificator setting exists and reads TRUE in any letter case.
                    var settingsUnique = await dcImport.Settings.FirstOrDefaultAsync(s => s.Key.Equals("UniqueIdentificator"));
                    if (settingsUnique != null && settingsUnique.Value.ToUpperInvariant() == "TRUE")
                    {
                        isUniqueIdentificator = true;
                    }

                    // Id, number and type of every asset, of all types, loaded once; all later
                    // lookups by number run in memory against this list.
                    var assetIdInventoryNumbers = await dcImport.Assets
                                        .Select(s => new { s.Id, s.InventoryNumber, s.TypeId })
                                        .ToListAsync();

                    #region Заливка данных в Details
                    using (var pck = new ExcelPackage(stream))
                    {
                        // Only the first worksheet is read, and it needs a value in A2, the first
                        // column of the first data row; otherwise the import stops with an error.
                        var ws = pck.Workbook.Worksheets.FirstOrDefault();
                        if (ws == null || string.IsNullOrWhiteSpace(ws.Cells[2, 1].Value?.ToString()))
                            throw new Exception("Отсутствует лист с данными");

                        int rows = ws.Dimension.End.Row;
                        int cols = ws.Dimension.End.Column;

                        // Row 1 gives the column keys, trimmed, and an empty header becomes an
                        // empty key; when two headers are equal, the later column's value
                        // overwrites the earlier one in each row dictionary.
                        List<string> columnHeaderList = new List<string>();
                        for (int j = 1; j <= cols; j++)
                        {
                            var columnHeader = ws.Cells[1, j].Value?.ToString().Trim() ?? "";
                            columnHeaderList.Add(columnHeader);
                        }

                        details.Columns = columnHeaderList;
                        // Data rows start at row 2, so a sheet whose last used row is 11 gives
                        // Amount 10.
                        details.Amount = rows - 1;

                        for (int i = 2; i <= rows; i++)
                        {
                            var r = new Dictionary<string, object>();
                            // "#" keeps the sheet row number of each data row.
                            r["#"] = i;
                            for (int j = 1; j <= cols; j++)
                            {
                                string column = columnHeaderList[j - 1];

                                string columnValue = ws.Cells[i, j].Value?.ToString();

                                // Encoding to UTF-8 and back replaces any character UTF-8 can't
                                // encode, such as a lone surrogate, with a space; the bytes it
                                // yields always decode, and the Replace then strips NUL
                                // characters.
                                var encoding = Encoding.GetEncoding("UTF-8",
                                                           new EncoderReplacementFallback(" "),
                                                           new DecoderExceptionFallback());

                                // Empty or whitespace-only values skip the cleanup and pass
                                // through as they are, so only an empty cell yields null.
                                var outString = string.IsNullOrWhiteSpace(columnValue) ? columnValue : encoding.GetString(encoding.GetBytes(columnValue)).Replace("\0", "");

                                r[column] = outString;
                            }
                            // An empty status marks a row as still pending for the steps below.
                            r[MessageColumnNameConst] = "";
                            r["Status"] = "";
                            details.Rows.Add(r);
                        }

                        // A row with an empty InventoryNumber cell is an error; if the sheet has
                        // no InventoryNumber header at all, the indexer throws and the import ends
                        // through the outer catch.
                        foreach (var r in details.Rows.Where(s => s["InventoryNumber"] == null).ToList())
                        {
                            r[MessageColumnNameConst] = ResourceHelper.GeneralResource("Asset.NoInventory");
                            // ErrorCnt rises only when a row first turns to error, so each row
                            // counts once however many checks fail.
                            if (r["Status"]?.ToString() != "error")
                            {
                                details.ErrorCnt++;
                            }
                            r["Status"] = "error";
                        }

                        if (isUniqueIdentificator)
                        {

                            #region IsUnique
                            // Numbers are compared in lower case, so "A-1" and "a-1" count as the
                            // same.
                            var lst = details.Rows.Where(s => s["InventoryNumber"] != null).Select(s => s["InventoryNumber"].ToString().ToLower()).ToList();

                            // In insert-only mode, a number already stored on an asset of any type
                            // makes its rows errors.
                            if (!details.IsUpdate)
                            {
                                var lstExists = assetIdInventoryNumbers.Where(x => lst.Contains(x.InventoryNumber.ToLower())).Select(s => s.InventoryNumber).ToList();
                                if (lstExists.Any())
                                {
                                    foreach (var r in details.Rows.Where(s => s["InventoryNumber"] != null && lstExists.Contains(s["InventoryNumber"].ToString())).ToList())
                                    {
                                        r[MessageColumnNameConst] = ResourceHelper.GeneralResource("Asset.ImportNotUniqueId");
                                        if (r["Status"]?.ToString() != "error")
                                        {
                                            details.ErrorCnt++;
                                        }
                                        r["Status"] = "error";
                                    }
                                }
                            }

                            // Keeps only numbers that occur more than once in the file, in either
                            // mode; rows with "A-1" and "a-1" both become errors.
                            lst = lst.GroupBy(s => s).Where(s => s.Count() > 1).Select(s => s.Key).ToList();

                            if (lst.Any())
                            {
                                foreach (var r in details.Rows.Where(s => s["InventoryNumber"] != null && lst.Contains(s["InventoryNumber"].ToString().ToLower())).ToList())
                                {
                                    r[MessageColumnNameConst] = ResourceHelper.GeneralResource("Asset.ImportNotUniqueId");
                                    if (r["Status"]?.ToString() != "error")
                                    {
                                        details.ErrorCnt++;
                                    }
                                    r["Status"] = "error";
                                }
                            }

                            #endregion

                        }

                        // One query matches all distinct owner names to users by name, ignoring
                        // case; an owner with no matching user is later skipped without an error.
                        var ownersLst = details.Rows.Where(x => x["Owner"] != null).Select(x => x["Owner"].ToString().ToLower()).Distinct().ToList();
                        var ownersFromFileList = await dcImport.Users.Where(s => ownersLst.Contains(s.Name.ToLower())).Select(s => new { s.Id, Name = s.Name.ToLower() }).ToListAsync();

                        List<AssetPreImportModel> insertAssets = new List<AssetPreImportModel>();

                        // Npp is a running row counter that starts at the number of rows already
                        // failed and grows by one for each pending row handled below.
                        details.Npp = details.Rows.Where(s => s["Status"]?.ToString() == "error").Count();

                        // With either option set, assets of this type whose number is missing from
                        // the file are archived, or deleted when archiving isn't chosen; archiving
                        // wins if both are set.
                        if (details.IsArchiveWhenNotExists || details.IsDeleteWhenNotExists)
                        {
                            #region Collect Delete and Archive

                            var listInExcel = details.Rows.Where(s => s["InventoryNumber"] != null).Select(s => s["InventoryNumber"].ToString().ToLower()).ToList();
                            var archiveAssets = assetIdInventoryNumbers.Where(s => s.TypeId == assetType.Id && !listInExcel.Contains(s.InventoryNumber.ToLower())).Select(s => new { s.Id, s.InventoryNumber }).ToList();

                            if (archiveAssets.Count > 0)
                            {
                                List<AssetPreImportModel> archiveAssetsImports = new List<AssetPreImportModel>();
                                foreach (var item in archiveAssets)
                                {
                                    // Each such asset gets a blank row holding only its number,
                                    // appended to details.Rows; the archive or delete call sets
                                    // its status, so the main loop's pending filter passes over
                                    // it.
                                    Dictionary<string, object> dict = new Dictionary<string, object>();
                                    dict["#"] = "";
                                    for (int i = 1; i <= cols; i++)
                                    {
                                        dict[columnHeaderList[i - 1]] = "";
                                    }
                                    dict[MessageColumnNameConst] = ""; ;
                                    dict["Status"] = ""; ;
                                    dict["InventoryNumber"] = item.InventoryNumber;

                                    archiveAssetsImports.Add(new AssetPreImportModel { Id = item.Id, Row = dict });
                                    details.Rows.Add(dict);
                                }
                                if (details.IsArchiveWhenNotExists)
                                {
                                    await BulkArhive(dcImport, details, archiveAssetsImports);
                                }
                                else if (details.IsDeleteWhenNotExists)
                                {
                                    await BulkDelete(dcImport, details, archiveAssetsImports);
                                }
                            }

                            #endregion
                        }

                        // Only rows with no status yet are handled; ToList takes a snapshot, so
                        // rows appended to details.Rows inside the loop aren't visited.
                        foreach (var r in details.Rows.Where(s => string.IsNullOrEmpty(s["Status"]?.ToString())).ToList())
                        {
                            details.Npp++;
                            // EndAt is checked before each row, so giving it a value stops the
                            // loop, and the final flush below is skipped as well.
                            if (details.EndAt != null)
                            {
                                break;
                            }

                            try
                            {
                                bool isInsert = false;

                                // An existing asset matches only when both the number, ignoring
                                // case, and the asset type are the same; an asset synced without a
                                // number (no prefix on its type) matches none.
                                var a = assetIdInventoryNumbers.FirstOrDefault(x => x.InventoryNumber?.ToLower() == r["InventoryNumber"].ToString().ToLower() && x.TypeId == assetType.Id);
                                isInsert = a == null;

                                List<XElement> xmlFieldList = new List<XElement>();

                                // One field element per type field, in field order; a field with
                                // no value in the row gets an empty element, while a File field
                                // with a value gets none, because continue moves to the next field
                                // before the Add.
                                foreach (var f in assetTypeFields)
                                {

                                    var newPart = new XElement("field");
                                    newPart.SetAttributeValue("id", f.Id);

                                    if (r.ContainsKey(f.Name) && r[f.Name] != null)
                                    {
                                        switch (f.FieldType)
                                        {
                                            case FieldType.File:
                                                continue;
                                            case FieldType.Date:
                                                newPart.SetValue(r[f.Name].ToString()?.ToServerTimeZone(TimeZoneInfo.Local.Id, TimeZoneInfo.Local.Id) ?? "");
                                                break;
                                            case FieldType.Numeric:
                                                // Commas become dots, so "1,5" is stored as "1.5";
                                                // AssetFieldValues later maps either mark to the
                                                // culture's separator.
                                                newPart.SetValue(r[f.Name].ToString()?.Replace(",", ".") ?? "");
                                                break;
                                            case FieldType.Select:
                                                // The cell is matched to an option of this field by
                                                // its current-language name, trimmed and ignoring
                                                // case, and the option's Id is stored; unmatched
                                                // text is kept as typed, and AssetFieldValues gives
                                                // it a ComboboxId only if it parses as a number.
                                                var at = assetTypeFieldComboBoxesList.FirstOrDefault(p => p.FieldId == f.Id && p.Name.Equals(r[f.Name].ToString()?.Trim(), StringComparison.InvariantCultureIgnoreCase));
                                                if (at != null)
                                                {
                                                    newPart.SetValue(at.Id);
                                                }
                                                else
                                                {
                                                    newPart.SetValue(r[f.Name].ToString() ?? "");
                                                }
                                                break;
                                            default:
                                                newPart.SetValue(r[f.Name].ToString() ?? "");
                                                break;
                                        }
                                    }

                                    xmlFieldList.Add(newPart);
                                }

                                var dataXml = new XElement("data", xmlFieldList);

                                // In insert-only mode an existing asset is left as it is and its
                                // row is marked unchanged.
                                if (!isInsert && !details.IsUpdate)
                                {
                                    r[MessageColumnNameConst] = ResourceHelper.GeneralResource("Asset.Unchanged");
                                    details.UnchangedCnt++;
                                    r["Status"] = "unchanged";
                                    details.Rows.Add(r);
                                    continue;
                                }

                                // In update mode the tracked entity is reloaded by Id, so its
                                // current Data can be compared.
                                Asset asset = isInsert ? new Asset() : await dcImport.Assets.FirstOrDefaultAsync(s => s.Id == a.Id);

                                if (isInsert)
                                {
                                    asset.InventoryNumber = r["InventoryNumber"]?.ToString() ?? "";
                                    asset.Data = dataXml;
                                    asset.TypeId = details.AssetTypeId;
                                    asset.Created = DateTime.Now;
                                    asset.CreatorId = identity.Id;
                                    asset.EditorId = identity.Id;
                                    asset.Changed = DateTime.Now;
                                    dcImport.Assets.Add(asset);
                                }
                                else
                                {
                                    // Data, editor and change time change only when the XML text
                                    // differs, but the asset is still queued and counted as
                                    // updated.
                                    if (asset.Data?.ToString() != dataXml.ToString())
                                    {
                                        asset.Data = dataXml;
                                        asset.Changed = DateTime.Now;
                                        asset.EditorId = identity.Id;
                                    }
                                }

                                // Description and Owner apply to both inserts and updates; a null
                                // cell leaves the current value in place.
                                if (r.ContainsKey("Description") && r["Description"] != null)
                                {
                                    asset.Comment = r["Description"].ToString();
                                }

                                string searchString = asset.GenerateSearchString(null, assetTypeFields);

                                // An owner name matches a user loaded above; when it does, OwnerId
                                // is set and the name is put in front of the search text.
                                if (r.ContainsKey("Owner") && r["Owner"] != null)
                                {
                                    var owner = ownersFromFileList.FirstOrDefault(p => p.Name.ToLower() == r["Owner"].ToString().ToLower());

                                    if (owner != null)
                                    {
                                        asset.OwnerId = owner.Id;
                                        searchString = owner.Name + " " + searchString;
                                    }
                                }

                                // Search text over 2000 characters keeps its first 1993 and gets
                                // "...", so a 2500-character string ends at 1996.
                                if (searchString.Length > 2000)
                                {
                                    searchString = searchString.Substring(0, 1993);
                                    searchString += "...";
                                }

                                asset.SearchString = searchString;
                                asset.Name = asset.GenerateName(null, assetTypeFields);

                                // Row links the queued asset back to its row, so the bulk step can
                                // set that row's status and message.
                                insertAssets.Add(new AssetPreImportModel { Asset = asset, IsInsert = isInsert, IsUpdate = !isInsert, Row = r });

                                // Flushes once 100 are queued; BulkInsertOrUpdate clears the list
                                // it receives, so insertAssets is empty again after each flush.
                                if (insertAssets.Count > 99)
                                {
                                    await BulkInsertOrUpdate(dcImport, details, insertAssets, assetTypeFields);
                                }
                            }
                            catch (Exception ex)
                            {
                                // при любой ошибке добавляем сообщение и не импортируем
                                insertAssets.RemoveAll(s => s.Row == r);
                                // The exception text becomes the row's message in the results.
                                r[MessageColumnNameConst] = ex.Message;
                                if (r["Status"]?.ToString() != "error")
                                {
                                    details.ErrorCnt++;
                                }
                                r["Status"] = "error";
                            }
                        }

                        // Writes the last batch of fewer than 100 unless the run was stopped
                        // through EndAt.
                        if (insertAssets.Count > 0 && details.EndAt == null)
                        {
                            try
                            {
                                await BulkInsertOrUpdate(dcImport, details, insertAssets, assetTypeFields);
                            }
                            catch (Exception ex)
                            {
                                // при любой ошибке добавляем сообщение и не импортируем
                                insertAssets.ForEach(s =>
                                            {
                                                // If this flush throws, every entry still queued is
                                                // marked error and each adds one to ErrorCnt.
                                                s.Row[MessageColumnNameConst] = ex.Message;
                                                s.Row["Status"] = "error";
                                            });
                                details.ErrorCnt += insertAssets.Count;
                                insertAssets.Clear();
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-row handling, such as an unreadable file or a
                // missing type, ends the import with its message in ErrorMessage; batches already
                // committed stay written.
                details.ErrorMessage = ex.Message;
            }
            finally
            {
                // EndAt is set on every exit, success or failure, so a non-null value marks the
                // run as over.
                details.EndAt = DateTime.Now;
            }
        }

        /// <summary>
        /// Заполняет список значений полей актива из файла
        /// </summary>
        /// <param name="asset">Актив по которому нужно создать</param>
        /// <param name="assetTypeFields">Поля типа актива</param>
        public static List<AssetFieldValue> AssetFieldValues(Asset asset, List<AssetTypeField> assetTypeFields)
        {
            // Parsing uses the current culture and its currency decimal separator, so numeric
            // results follow the thread's culture.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            string decimalSeparator = culture.NumberFormat.CurrencyDecimalSeparator;

            // For a saved asset the work list starts from its current values, and for a new one
            // (Id 0) it starts empty; archiveFieldValues is the full result, holding every
            // existing value plus each one created below.
            List<AssetFieldValue> assetFieldValues = asset.Id != 0 ? asset.AssetFieldValues.ToList() : new List<AssetFieldValue>();
            List<AssetFieldValue> archiveFieldValues = assetFieldValues.ToList();

            // Pairs of field-id text and value from Data's field elements; elements without an id
            // are ignored, and a null Data gives an empty list.
            List<Tuple<string, string>> propForCreate = asset.Data?.Elements("field").Where(p => p.Attribute("id") != null).Select(s => Tuple.Create(s.Attribute("id").Value, s.Value))?.ToList() ?? new List<Tuple<string, string>>();

            foreach (AssetTypeField tf in assetTypeFields)
            {
                AssetFieldValue assetFieldValue = assetFieldValues.FirstOrDefault(p => p.FieldId == tf.Id);

                // A value found for the field is taken off the work list and revived by clearing
                // DeleteDate, so what is left on the list after the loop belongs to no current
                // field.
                if (assetFieldValue != null)
                {
                    assetFieldValues.Remove(assetFieldValue);
                    assetFieldValue.DeleteDate = null;
                }
                else
                {
                    assetFieldValue = new AssetFieldValue { FieldId = tf.Id };
                    archiveFieldValues.Add(assetFieldValue);
                }

                // Matching is by id text, so a field absent from Data, or present with an empty
                // value, falls to the clearing branch below.
                Tuple<string, string> prop = propForCreate.FirstOrDefault(p => p.Item1 == tf.Id.ToString());

                if (prop != null && !string.IsNullOrEmpty(prop.Item2))
                {
                    string assetValue = prop.Item2;

                    switch (tf.FieldType)
                    {
                        case FieldType.Numeric:
                            // Both "," and "." become the culture's separator, so "2.5" and "2,5"
                            // parse alike; the number is rounded to 5 places, and text that
                            // doesn't parse stores null.
                            assetValue = assetValue.Replace(",", decimalSeparator).Replace(".", decimalSeparator);
                            if (decimal.TryParse(assetValue, System.Globalization.NumberStyles.Number, culture, out decimal dec))
                            {
                                assetFieldValue.NumericValue = Math.Round(dec, 5);
                            }
                            else
                            {
                                assetFieldValue.NumericValue = null;
                            }
                            break;
                        case FieldType.Date:
                            // Data holds the import's dotted date or the asset form's invariant one, read alike in any language.
                            var dtm = FormatHelper.ToFilterDate(assetValue);
                            // DateTime.MinValue is taken as a failed parse and stored as no date.
                            assetFieldValue.DateValue = dtm != DateTime.MinValue ? dtm : (DateTime?)null;
                            break;
                        case FieldType.Bool:
                            // True when the upper-cased text contains "TRUE" or the upper-cased
                            // localized yes word; Value then becomes "True", and otherwise Value
                            // is set to null and BitValue to false.
                            assetValue = assetValue.ToUpper().Contains(bool.TrueString.ToUpper()) || assetValue.ToUpper().Contains(ResourceHelper.GeneralResource("Common.Yes").ToUpper()) ? bool.TrueString : null;
                            assetFieldValue.BitValue = !string.IsNullOrEmpty(assetValue);
                            break;
                        case FieldType.Select:
                            // The stored text is the option Id; Value is then rebuilt from the
                            // linked option's NameXml element texts joined by spaces, or is empty
                            // when AssetTypeFieldComboBox is null.
                            assetFieldValue.ComboboxId = int.TryParse(assetValue, out int i) ? i : (int?)null;
                            string delimiter = " ";
                            assetValue = string.Join(delimiter, assetFieldValue.AssetTypeFieldComboBox?.NameXml.Elements().Select(s => s.Value) ?? new List<string>());
                            break;
                        default:
                            break;

                    }

                    assetFieldValue.Value = assetValue;
                }
                else
                {
                    // Without a value, every typed column is cleared as well, so no earlier
                    // number, date, option or flag remains.
                    assetFieldValue.Value = "";
                    assetFieldValue.NumericValue = null;
                    assetFieldValue.DateValue = null;
                    assetFieldValue.ComboboxId = null;
                    assetFieldValue.BitValue = false;
                }
            }

            var dateTimeNow = DateTime.Now;
            // Values left on the work list belong to fields missing from assetTypeFields; they
            // stay in the result with a DeleteDate, so they are updated, not dropped.
            assetFieldValues.ForEach(p => p.DeleteDate = dateTimeNow);

            // Values with Id 0 are new and the rest already exist, which is how BulkInsertOrUpdate
            // splits them.
            return archiveFieldValues.ToList();
        }

        /// <summary>
        /// Writes one batch of queued assets with their history rows and field values in a single
        /// transaction, then marks rows inserted or updated. On failure the batch is rolled back;
        /// an insert or update that was the only one of its kind is marked error at once, and the
        /// rest are retried one at a time, so 100 inserts with one bad row end as 99 inserted and 1
        /// error.
        /// </summary>
        private async Task BulkInsertOrUpdate(AlraNixDataContext dc, AssetImportDetails details, List<AssetPreImportModel> insertUpdateAssets, List<AssetTypeField> assetTypeFields)
        {
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tran = null;
            string errorMessage = null;
            try
            {
                if (insertUpdateAssets.Count > 0)
                {
                    // Opened here and closed in finally, so the transaction and all bulk calls run
                    // on one open connection.
                    if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();

                    tran = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                    List<AssetFieldValue> insertFV = new List<AssetFieldValue>();
                    List<AssetFieldValue> updateFV = new List<AssetFieldValue>();
                    List<AssetHistory> histories = new List<AssetHistory>();

                    foreach (var assetImport in insertUpdateAssets)
                    {
                        // History and field values already on the entry are reused, so a retry
                        // after a failed batch writes the same objects instead of building new
                        // ones.
                        var assetHistory = assetImport.AssetHistory ?? assetImport.Asset.Cast<AssetHistory>();
                        histories.Add(assetHistory);
                        assetImport.AssetHistory = assetHistory;

                        var assetFieldValues = assetImport.AssetFieldValues ?? AssetFieldValues(assetImport.Asset, assetTypeFields);
                        assetImport.AssetFieldValues = assetFieldValues;

                        insertFV.AddRange(assetFieldValues.Where(s => s.Id == 0));
                        updateFV.AddRange(assetFieldValues.Where(s => s.Id != 0));
                    }
                    // Updates run first; the insert uses SetOutputIdentity so each new Asset gets
                    // its database Id back, which the loop below needs.
                    await dc.BulkUpdateAsync(insertUpdateAssets.Where(s => s.IsUpdate).Select(s => s.Asset));

                    // insert
                    await dc.BulkInsertAsync(insertUpdateAssets.Where(s => s.IsInsert).Select(s => s.Asset),
                                            new EFCore.BulkExtensions.BulkConfig() { SetOutputIdentity = true });

                    // Ids are known only after the insert: each history row gets its asset's Id
                    // and each new field value its EntityId; on the update path these Ids already
                    // exist.
                    foreach (var assetImport in insertUpdateAssets)
                    {
                        assetImport.AssetHistory.AssetId = assetImport.Asset.Id;

                        foreach (var fv in assetImport.AssetFieldValues.Where(s => s.Id == 0).ToList())
                        {
                            fv.EntityId = assetImport.Asset.Id;
                        }
                    }

                    // Histories are inserted for new and updated assets alike.
                    await dc.BulkInsertAsync(histories);
                    await dc.BulkInsertAsync(insertFV);
                    await dc.BulkUpdateAsync(updateFV);

                }
            }
            catch (Exception ex)
            {
                // errorMessage decides in finally between commit and rollback and whether entries
                // are retried.
                errorMessage = ex.Message;

                var insertR = insertUpdateAssets.Where(s => s.IsInsert).ToList();
                // A lone failed insert is taken as the cause, marked error and dropped from the
                // batch; a lone update is treated the same way below.
                if (insertR.Count == 1)
                {
                    insertR.ForEach(s =>
                    {
                        s.Row[MessageColumnNameConst] = ex.Message;
                        s.Row["Status"] = "error";
                    });
                    details.ErrorCnt += insertR.Count;
                    insertUpdateAssets.RemoveAll(s => insertR.Contains(s));
                }

                var up = insertUpdateAssets.Where(s => s.IsUpdate).ToList();
                if (up.Count == 1)
                {
                    up.ForEach(s =>
                       {
                           s.Row[MessageColumnNameConst] = ex.Message;
                           s.Row["Status"] = "error";
                       });
                    details.ErrorCnt += up.Count;
                    insertUpdateAssets.RemoveAll(s => up.Contains(s));
                }
            }
            finally
            {
                if (tran != null)
                {
                    // IsNotImport rolls back even a good batch, yet its rows are still marked and
                    // counted as inserted or updated below.
                    if (details.IsNotImport || !string.IsNullOrEmpty(errorMessage))
                    {
                        tran.Rollback();
                    }
                    else
                    {
                        tran.Commit();
                    }
                }
                if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
                    dc.Database.GetDbConnection().Close();

                foreach (var assetImport in insertUpdateAssets)
                {
                    // Detaching keeps these entities out of the change tracker of the context that
                    // later batches reuse.
                    if (assetImport.Asset != null)
                        dc.Entry(assetImport.Asset).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        // Statuses and counts change only when no error was caught, including the
                        // IsNotImport rollback.
                        assetImport.Row["Status"] = assetImport.IsInsert ? "inserted" : (assetImport.IsUpdate ? "updated" : assetImport.Row["Status"]);
                        if (assetImport.IsInsert)
                        {
                            details.InsertedCnt++;
                        }
                        if (assetImport.IsUpdate)
                        {
                            details.UpdatedCnt++;
                        }
                    }
                }

                // After a failure each entry still in the list is retried in its own call and
                // transaction; each of those calls clears only its own one-item list.
                if (!string.IsNullOrEmpty(errorMessage) && insertUpdateAssets.Count > 1)
                {
                    foreach (var assetImport in insertUpdateAssets)
                    {
                        await BulkInsertOrUpdate(dc, details, new List<AssetPreImportModel> { assetImport }, assetTypeFields);
                    }
                }
                // Clearing the caller's list is what empties ParseExcel's queue after each flush.
                insertUpdateAssets.Clear();
            }
        }

        /// <summary>
        /// Deletes assets by Id in one transaction and marks their rows deleted. If several fail
        /// together, each is retried alone; one that fails alone is marked error.
        /// </summary>
        private async Task BulkDelete(AlraNixDataContext dc, AssetImportDetails details, List<AssetPreImportModel> delAssets)
        {
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tran = null;
            string errorMessage = null;
            try
            {
                if (delAssets.Count > 0)
                {
                    if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();

                    List<int> delAssetIds = delAssets.Select(s => s.Id).ToList();
                    tran = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                    // BatchDeleteAsync issues the delete in the database without loading the
                    // assets.
                    await dc.Assets.Where(s => delAssetIds.Contains(s.Id)).BatchDeleteAsync();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                // Only a one-item failure is pinned on its row; clearing the list keeps finally
                // from marking it deleted.
                if (delAssets.Count == 1)
                {
                    delAssets.ForEach(s =>
                    {
                        s.Row[MessageColumnNameConst] = ex.Message;
                        s.Row["Status"] = "error";
                    });
                    details.ErrorCnt += delAssets.Count;
                    delAssets.Clear();
                }
            }
            finally
            {
                if (tran != null)
                {
                    if (details.IsNotImport || !string.IsNullOrEmpty(errorMessage))
                    {
                        tran.Rollback();
                    }
                    else
                    {
                        tran.Commit();
                    }
                }
                if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
                    dc.Database.GetDbConnection().Close();

                foreach (var assetImport in delAssets)
                {
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        assetImport.Row["Status"] = "deleted";
                        details.DeletedCnt++;
                    }
                }

                // Each retry runs in its own transaction, so one asset that can't be deleted
                // doesn't hold back the others.
                if (!string.IsNullOrEmpty(errorMessage) && delAssets.Count > 1)
                {
                    foreach (var assetImport in delAssets)
                    {
                        await BulkDelete(dc, details, new List<AssetPreImportModel> { assetImport });
                    }
                }
                delAssets.Clear();
            }
        }

        /// <summary>
        /// Sets IsArchive on the given assets with one batch update inside a transaction and marks
        /// their rows archived. There is no one-at-a-time retry here: a failure marks every row
        /// error.
        /// </summary>
        private async Task BulkArhive(AlraNixDataContext dc, AssetImportDetails details, List<AssetPreImportModel> archiveAssets)
        {
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tran = null;
            string errorMessage = null;
            try
            {
                if (archiveAssets.Count > 0)
                {
                    if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();

                    List<int> archiveAssetIds = archiveAssets.Select(s => s.Id).ToList();
                    tran = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                    // Only IsArchive is written; BatchUpdateAsync updates the rows in the database
                    // without loading them.
                    await dc.Assets.Where(s => archiveAssetIds.Contains(s.Id)).BatchUpdateAsync(s => new Asset { IsArchive = true });
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                foreach (var assetImport in archiveAssets)
                {
                    assetImport.Row["Status"] = "error";
                    assetImport.Row[MessageColumnNameConst] = ex.Message;
                    details.ErrorCnt++;
                }
            }

            finally
            {
                if (tran != null)
                {
                    // IsNotImport rolls back, yet the rows are still marked archived and counted
                    // below.
                    if (details.IsNotImport || !string.IsNullOrEmpty(errorMessage))
                    {
                        tran.Rollback();
                    }
                    else
                    {
                        tran.Commit();
                    }
                }
                if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
                    dc.Database.GetDbConnection().Close();

                if (string.IsNullOrEmpty(errorMessage))
                {
                    foreach (var assetImport in archiveAssets)
                    {
                        assetImport.Row["Status"] = "archived";
                        details.ArchivedCnt++;
                    }
                }
                // Clearing empties the list that ParseExcel passed in.
                archiveAssets.Clear();
            }
        }
    }
}
