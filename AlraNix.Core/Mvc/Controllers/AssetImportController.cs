/*
 * Provides a popup page for importing assets from legacy Excel (.xls) files: one action returns a
 * header-only template for an asset type, and another reads an uploaded sheet and creates or
 * updates assets of that type row by row. Default, Import and the error path all end in View,
 * which renders the same template; Import first puts the per-row DataTable and summary counts into
 * ViewData. ReadExcel turns the first sheet into a DataTable whose header names must match the
 * asset type's field names, because Import reads each field as r[f.Name]. Each row is saved in its
 * own transaction. Missing assets may then be archived or deleted, each in one further
 * transaction. The "isnotimport" flag rolls every one of these transactions back while still
 * reporting what would have happened.
 */
namespace AlraNix.Mvc.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Web;
	using DataTable = System.Data.DataTable;
	using AlraNix.Common;
	using AlraNix.Common.Helpers;
	using AlraNix.Domain;
	using AlraNix.Domain.Models;
	using AlraNix.Security;
	using AlraNix.Web.Infrastructure;
	using AlraNix.Web.Infrastructure.Controller;
	using Microsoft.EntityFrameworkCore;
	using Microsoft.EntityFrameworkCore.Storage;
	using NPOI.HSSF.UserModel;
	using NPOI.SS.UserModel;
	using ResourceHelper = AlraNix.ResourceHelper;
	using AlraNix;

	[Security]
	[AlraNix.Security.AllowedTariff(new[] { "SaaSPlus" })]
	public class AssetImportController : ControllerBase
	{
		public void Default()
		{
			this.View();
		}

		// Shared renderer for the popup. The asset types are materialized with ToList while the
		// context is open, so the template can enumerate them after the context is disposed.
		public void View()
		{
			this.LayoutPath = "~/views/layouts/popup.haml";
			this.TemplatePath = "~/views/asset/assetimport.haml";
			this.RegisterScript("asset/import.js");
			this.RegisterFormScripts();

			using (var db = new AlraNixDataContext())
			{
				this.ViewData["AssetTypes"] = db.AssetTypes.OrderBy(at => at.SortOrder).ToList();
			}

			this.RenderView();
		}

		// An id of 0 or an unknown type returns without writing anything to the response.
		public void GenerateTemplate(string typeId)
		{
			var assetId = int.Parse(typeId);
			if (assetId == 0)
			{
				return;
			}

			using (var db = new AlraNixDataContext())
			{
				var assetType = db.AssetTypes.FirstOrDefault(x => x.Id == assetId);
				if (assetType == null)
				{
					return;
				}

				try
				{
					// The header row holds InventoryNumber, Description and Owner in columns 0 to
					// 2, then one column per non-file field. These are the names ReadExcel and
					// Import look up, so field names must match the headers exactly.
					var wb = new HSSFWorkbook();
					var styles = new ExcelCellStyles(ref wb);
					var sheet = wb.CreateSheet("Assets") as HSSFSheet;
					sheet.SetDefaultColumnStyle(0, styles.DefaultText);

					var row1 = sheet.CreateRow(0);
					var cell1 = row1.CreateCell(0);
					cell1.CellStyle = styles.Default;
					cell1.SetCellValue("InventoryNumber");

					var cell2 = row1.CreateCell(1);
					cell2.CellStyle = styles.Default;
					cell2.SetCellValue("Description");

					var cell3 = row1.CreateCell(2);
					cell3.CellStyle = styles.Default;
					cell3.SetCellValue("Owner");

					// NPOI widths are in 1/256 of a character, so 15 characters × 350 = 5250
					// units, about 20 characters wide.
					sheet.SetColumnWidth(0, "InventoryNumber".Length * 350);

					var ncol = 3;
					// File fields are skipped here just as Import skips them when building the
					// field XML.
					foreach (var item in assetType.AssetTypeFields.Where(x => x.FieldTypeId != (int)FieldType.File).OrderBy(s => s.Id).ToList())
					{
						var cell = row1.CreateCell(ncol);
						cell.CellStyle = styles.Default;
						cell.SetCellValue(item.Name);
						sheet.SetColumnWidth(ncol, item.Name.Length * 350);
						ncol++;
					}

					sheet.ForceFormulaRecalculation = true;
					var ms = new MemoryStream();
					wb.Write(ms);
					this.RenderExcel(ms, "template");
					ms.Close();
					return;
				}
				catch
				{
					return;
				}
			}
		}

		// An empty filename becomes "tempfile.xls". The stream is disposed by the using block, so
		// callers must not use it afterwards.
		public void RenderExcel(MemoryStream ms, string filename)
		{
			if (string.IsNullOrEmpty(filename))
			{
				filename = "tempfile";
			}

			this.Response.ContentType = "application/vnd.ms-excel";
			this.Response.Headers.Add("Content-Disposition", string.Format("attachment;filename={0}.xls", filename));

			var s = this.Response.Body;
			using (ms)
			{
				// wb.Write leaves the position at the end; without rewinding, the first Read
				// returns 0 and the download is empty.
				ms.Position = 0;
				var buffer = new byte[4096];
				while (true)
				{
					var size = ms.Read(buffer, 0, 4096);
					if (size == 0)
					{
						break;
					}

					// Each chunk write is waited on synchronously before the next Read reuses the
					// same buffer.
					s.WriteAsync(buffer, 0, size).GetAwaiter().GetResult();
				}
			}
		}

		// Column that ReadExcel appends to the result table; it holds each row's outcome text.
		private const string MessageColumnName = "Message";

		// For a Language of "de", jquery.validate.messages-de.js is added, but only if that file
		// exists under the application's js folder. Per-controller form.js and form.css are
		// likewise added only if present.
		private void RegisterFormScripts()
		{
			this.RegisterScript("form.js", "jquery.validate.pack.js", "jquery.validate.additional.js");

			if (this.Language.ToUpper() != "EN")
			{
				var localizedScriptFilename = string.Format("jquery.validate.messages-{0}.js", this.Language.ToLower());
				if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "js\\" + localizedScriptFilename)))
				{
					this.RegisterScript(localizedScriptFilename);
				}
			}

			if (File.Exists(this.MapPath(string.Format(System.Globalization.CultureInfo.InvariantCulture, "~/js/{0}/form.js", this.Name))))
			{
				this.RegisterScript(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/form.js", this.Name));
			}

			if (File.Exists(this.MapPath(string.Format(System.Globalization.CultureInfo.InvariantCulture, "~/css/{0}/form.css", this.Name))))
			{
				this.RegisterStylesheet(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/form.css", this.Name));
			}
		}

		[AllowedRole("editassets")]
		public void Import()
		{
			// Unlike rowError, this is never reset between rows. Once any row fails, the archive
			// and delete transactions below are rolled back.
			string exceptionMessage = null;
			int counteredit = 0;
			int countarchived = 0;
			int countdeleted = 0;
			int countunchanged = 0;
			int countadd = 0;
			int counterror = 0;
			try
			{
				var dt = this.ReadExcel();
				var isupdate = !string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "isupdate"));
				var isarchivewhennotexists = !string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "isarchivewhennotexists"));
				var isdeletewhennotexists = !string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "isdeletewhennotexists"));
				var isnotimport = !string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "isnotimport"));
				// A missing or non-numeric typeid throws here and ends up in the outer catch.
				var assetId = int.Parse(RequestHelper.QueryForm(this.Request, "typeid"));

				using (var db = new AlraNixDataContext())
				{
					IDbContextTransaction Tran = null;
					var assetType = db.AssetTypes.FirstOrDefault(x => x.Id == assetId);
					if (assetType == null)
					{
						throw new Exception(ResourceHelper.GeneralResource("Asset.TypeNotFound"));
					}

					var setting = db.Settings.FirstOrDefault(s => s.Key.Equals("UniqueIdentificator"));
					// The check at the loop's start ignores asset type: a number already used by
					// an asset of any type, or by an earlier row of this file, fails the row.
					var isUnique = (setting != null && (setting.Value.ToUpperInvariant() == "TRUE"));

					// Collects every inventory number the file is taken to contain. The archive
					// and delete passes treat any asset whose number is absent as missing from the
					// file.
					var inventoryNumbers = new List<string>();

					// Snapshot taken before the loop. Assets added by earlier rows of this file
					// are not in it, for either matching or parent lookup.
					var assets = db.Assets.ToList();
					var comboBoxValues = db.AssetTypeFieldComboBoxes
						.Where(p => p.IsArchive == false && p.AssetTypeField.AssetType.Id == assetId)
						.Select(s => new { Id = s.Id, FieldId = s.FieldId, Name = s.Name.Trim().ToLower() })
						.ToList();

					foreach (System.Data.DataRow r in dt.Rows)
					{
						var isNew = false;
						string rowError = null;

						try
						{
							if (isUnique && !isupdate)
							{
								if (db.Assets.Any(a => a.InventoryNumber.Equals(r["InventoryNumber"])) || inventoryNumbers.Any(aa => aa.Equals(r["InventoryNumber"])))
								{
									r[MessageColumnName] = ResourceHelper.GeneralResource("Asset.ImportNotUniqueId");
									// A duplicate fails the row before any lookup or save; its
									// number is still recorded so the archive and delete passes
									// below treat it as present in the file.
									inventoryNumbers.Add(r["InventoryNumber"].ToString());
									counterror++;
									r["Status"] = "error";
									continue;
								}
							}

							// An existing asset matches only when both the inventory number and
							// the type are equal.
							var asset = assets.FirstOrDefault(x => x.InventoryNumber == r["InventoryNumber"].ToString() && x.TypeId == assetType.Id);
							isNew = asset == null;

							// Данные актива
							var elements = new List<System.Xml.Linq.XElement>();
							// A field with no column of the same name makes r[f.Name] throw, which
							// fails the whole row.
							foreach (var f in assetType.AssetTypeFields.Where(atf => atf.FieldTypeId != (int)FieldType.File))
							{
								var el = new System.Xml.Linq.XElement("field");
								el.SetAttributeValue("id", f.Id);

								switch (f.FieldType)
								{
									case FieldType.Date:
										el.SetValue(r[f.Name].ToString()?.ToServerTimeZone(TimeZoneInfo.Local.Id, TimeZoneInfo.Local.Id) ?? "");
										break;
									case FieldType.Numeric:
										// ReadExcel formats numbers with the current culture,
										// which can give "3,5"; this stores "3.5".
										el.SetValue(r[f.Name].ToString()?.Replace(",", ".") ?? "");
										break;
									case FieldType.Select:
										// " Red " matches an option named "red" for the same
										// field, and the option's Id is stored; with no match, the
										// raw cell text is stored.
										var item = comboBoxValues.FirstOrDefault(p => p.FieldId == f.Id && p.Name.Equals(r[f.Name].ToString()?.Trim(), StringComparison.InvariantCultureIgnoreCase));
										if (item != null)
										{
											el.SetValue(item.Id);
										}
										else
										{
											el.SetValue(r[f.Name].ToString() ?? "");
										}

										break;
									default:
										el.SetValue(r[f.Name].ToString() ?? "");
										break;
								}

								elements.Add(el);
							}

							var xml = new System.Xml.Linq.XElement("data", elements);
							// An existing asset's XML is replaced only when updating and its
							// serialized form actually differs.
							if (isNew)
							{
								asset = new Asset()
								{
									InventoryNumber = r["InventoryNumber"].ToString(),
									Data = xml,
									AssetType = assetType
								};

								db.Assets.Add(asset);
							}
							else if (isupdate && asset.Data?.ToString() != xml.ToString())
							{
								asset.Data = xml;
							}

							// Описание актива
							if ((isNew || isupdate) && dt.Columns.Contains("Description"))
							{
								asset.Comment = r["Description"].ToString();
							}

							// Текущий пользователь актива
							if ((isNew || isupdate) && dt.Columns.Contains("Owner"))
							{
								// Owner is matched by exact user name; an unknown name leaves the
								// owner unset or unchanged.
								var owner = db.Users.FirstOrDefault(x => x.Name == r["Owner"].ToString());
								if (owner != null)
								{
									asset.Owner = owner;
								}
							}

							// Родительский актив
							if ((isNew || isupdate) && dt.Columns.Contains("Position"))
							{
								// Both sides are normalized by ReplaceSlash, so "Site/Hall"
								// matches a breadcrumb "Site / Hall". The first match in the
								// snapshot wins, whatever its type.
								var parent = assets.FirstOrDefault(x => this.ReplaceSlash(x.Breadcrumbs.RemoveTags()) == this.ReplaceSlash(r["Position"].ToString()));
								if (parent != null)
								{
									asset.Parent = parent;
								}
							}

							// Recorded before the unchanged check, so unchanged rows still count
							// as present for archiving and deletion.
							inventoryNumbers.Add(asset.InventoryNumber);

							// Without the update flag an existing record is reported unchanged and
							// nothing is saved for it; its fields are left untouched above.
							if (!isNew && !isupdate)
							{
								r[MessageColumnName] = ResourceHelper.GeneralResource("Asset.Unchanged");
								countunchanged++;
								r["Status"] = "unchanged";
								continue;
							}

							var strSearch = asset.GenerateSearchString();
							// A 2500-character string becomes its first 1993 characters plus
							// "...", 1996 in all.
							if (strSearch.Length > 2000)
							{
								strSearch = strSearch.Substring(0, 1993);
								strSearch += "...";
							}

							asset.SearchString = strSearch;
							asset.Name = asset.GenerateName();

							// The connection is opened explicitly so that BeginTransaction and
							// SubmitChanges run on it together; it is closed again in finally
							// after each row.
							if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
							{
								db.Database.GetDbConnection().Open();
							}

							Tran = db.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
							db.SubmitChanges();
						}
						catch (Exception ex)
						{
							rowError = ex.Message;
							exceptionMessage = ex.Message;
							counterror++;
						}
						finally
						{
							// Tran is set only when a row reached BeginTransaction. Duplicate and
							// unchanged rows, and rows that failed earlier, have nothing to end
							// here.
							if (Tran != null)
							{
								// rowError belongs to the current row only, so a failing row does
								// not roll back later rows.
								if (isnotimport || !string.IsNullOrEmpty(rowError))
								{
									Tran.Rollback();
								}
								else
								{
									Tran.Commit();
								}

								Tran = null;
							}

							if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
							{
								db.Database.GetDbConnection().Close();
							}
						}

						// A row that failed keeps its own exception text.
						if (!string.IsNullOrEmpty(rowError))
						{
							r[MessageColumnName] = rowError;
							r["Status"] = "error";

							// The failed row's unsaved changes are dropped, so the next row's save
							// does not carry them and fail again.
							foreach (var entry in db.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
							{
								entry.State = EntityState.Detached;
							}

							foreach (var entry in db.ChangeTracker.Entries().Where(e => e.State == EntityState.Modified).ToList())
							{
								// Reload re-reads each modified entity from the database,
								// replacing the failed row's in-memory edits.
								entry.Reload();
							}
						}
						else if (isNew)
						{
							countadd++;
							r[MessageColumnName] = ResourceHelper.GeneralResource("Asset.ImportSuccessAdd");
							r["Status"] = "inserted";
						}
						else if (isupdate)
						{
							counteredit++;
							r[MessageColumnName] = ResourceHelper.GeneralResource("Asset.ImportSuccessChange");
							r["Status"] = "updated";
						}
					}

					// Assets of this type that are absent from the file and not yet archived are
					// flagged. A report row is appended for each one.
					if (isarchivewhennotexists)
					{
						if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
						{
							db.Database.GetDbConnection().Open();
						}

						Tran = db.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
						var assetsToArchive = db.Assets.Where(a => a.TypeId == assetType.Id && !inventoryNumbers.Contains(a.InventoryNumber) && !a.IsArchive);
						foreach (var item in assetsToArchive)
						{
							item.IsArchive = true;
							// Appended report rows carry only the number, message and status;
							// their other columns stay null.
							var newrow = dt.NewRow();
							newrow["InventoryNumber"] = item.InventoryNumber;
							newrow[MessageColumnName] = ResourceHelper.GeneralResource("Asset.ImportAssetArchive");
							dt.Rows.Add(newrow);
							countarchived++;
							newrow["Status"] = "archived";
						}

						// A failure of this save is ignored and does not set exceptionMessage, so
						// these rows keep the archived status.
						try
						{
							db.SubmitChanges();
						}
						catch
						{
						}
						finally
						{
							if (isnotimport || !string.IsNullOrEmpty(exceptionMessage))
							{
								Tran.Rollback();
							}
							else
							{
								Tran.Commit();
							}

							if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
							{
								db.Database.GetDbConnection().Close();
							}
						}
					}

					// Unlike archiving, this does not filter on IsArchive. With both flags set, an
					// asset missing from the file gets an archived row and a deleted row.
					if (isdeletewhennotexists)
					{
						if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
						{
							db.Database.GetDbConnection().Open();
						}

						Tran = db.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
						// The query is deferred: it is enumerated once for the report rows and
						// again when RemoveRange runs.
						var assetsToDelete =
							db.Assets.Where(a => a.TypeId == assetType.Id && !inventoryNumbers.Contains(a.InventoryNumber));

						foreach (var item in assetsToDelete)
						{
							var newrow = dt.NewRow();
							newrow["InventoryNumber"] = item.InventoryNumber;
							newrow[MessageColumnName] = ResourceHelper.GeneralResource("Asset.ImportAssetDeleted");
							dt.Rows.Add(newrow);
							countdeleted++;
							newrow["Status"] = "deleted";
						}

						try
						{
							db.Assets.RemoveRange(assetsToDelete);
							db.SubmitChanges();
						}
						catch (Exception ex)
						{
							exceptionMessage = ex.Message;
							foreach (System.Data.DataRow dr in dt.Rows)
							{
								if (dr["Status"].ToString() == "deleted")
								{
									dr[MessageColumnName] = ex.Message;
									dr["Status"] = "error";
								}
							}

							counterror += countdeleted;
							countdeleted = 0;
						}
						finally
						{
							if (isnotimport || !string.IsNullOrEmpty(exceptionMessage))
							{
								Tran.Rollback();
							}
							else
							{
								Tran.Commit();
							}

							if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
							{
								db.Database.GetDbConnection().Close();
							}
						}
					}

					// Total counts every table row, including appended archive and delete rows.
					// For example, 5 file rows plus 2 archived give 7.
					var resultStatuses = new List<AssetImportStatus>()
					{
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportInserted"), countadd, "blue", "inserted"),
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportUpdated"), counteredit, "green", "updated"),
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportArchived"), countarchived, "grey", "archived"),
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportDeleted"), countdeleted, "grey", "deleted"),
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportUnchanged"), countunchanged, "darkgrey", "unchanged"),
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportError"), counterror, "red", "error"),
						new AssetImportStatus(ResourceHelper.GeneralResource("Asset.ImportTotal"), dt.Rows.Count, "black selected", "total")
					};

					this.ViewData["resultStatuses"] = resultStatuses;
					this.ViewData["result"] = dt;
					db.Dispose();
					this.View();
				}
			}
			catch (Exception ex)
			{
				this.ViewData.Exceptions.Add(ex);
				this.View();
			}
		}

		// Reads only the first uploaded file and its first sheet. The extension test is
		// case-sensitive, so ".XLS" is rejected.
		private DataTable ReadExcel()
		{
			if (this.Request.Form.Files.Count > 0 && this.Request.Form.Files[0].Length > 0)
			{
				var file = this.Request.Form.Files[0];
				var dt = new DataTable();
				if (!file.FileName.EndsWith(".xls"))
				{
					throw new Exception(ResourceHelper.GeneralResource("Asset.NeedXls"));
				}

				var sheet = new HSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
				// LastCellNum is one past the last header cell's index, so the loop covers every
				// header cell.
				var countcolum = sheet.GetRow(0).LastCellNum;
				for (var j = 0; j < countcolum; j++)
				{
					// Header cells become column names; a repeated header name makes Columns.Add
					// throw.
					dt.Columns.Add(sheet.GetRow(0).GetCell(j).StringCellValue);
				}

				if (!dt.Columns.Contains("InventoryNumber"))
				{
					throw new ArgumentException(ResourceHelper.GeneralResource("Asset.NoInventory"));
				}

				for (var i = 1; i <= sheet.LastRowNum; i++)
				{
					var row = sheet.GetRow(i);
					if (row == null)
					{
						continue;
					}

					var newrow = dt.NewRow();
					var emptyValuesCount = 0;
					for (var j = 0; j < dt.Columns.Count; j++)
					{
						var Cell = row == null ? null : row.GetCell(j);
						if (Cell != null)
						{
							// Numeric cells become text, except date-formatted ones, which are
							// stored as DateTime values.
							newrow[j] = Cell.CellType == CellType.Numeric ? Cell.NumericCellValue.ToString() : Cell.StringCellValue;
							if (Cell.CellType == CellType.Numeric && DateUtil.IsCellDateFormatted(Cell))
							{
								newrow[j] = Cell.DateCellValue;
							}
						}
						else
						{
							newrow[j] = "";
						}

						if (string.IsNullOrWhiteSpace(newrow[j]?.ToString()))
						{
							emptyValuesCount++;
						}
					}

					// A row is kept only if at least one cell is non-blank; with 4 columns all
					// blank, 4 > 4 fails and the row is dropped.
					if (dt.Columns.Count > emptyValuesCount)
					{
						dt.Rows.Add(newrow);
					}
				}

				// Message and Status are appended after the data columns, so they never shift the
				// sheet's column indexes.
				dt.Columns.Add(MessageColumnName);
				dt.Columns.Add("Status");
				return dt;
			}

			throw new Exception(ResourceHelper.GeneralResource("Asset.NoFile"));
		}

		// Null or empty text is returned as is. "Site/ Hall 2 //Room" becomes "Site / Hall 2 /
		// Room": parts are trimmed, empty parts dropped, and the rest joined with " / ".
		private string ReplaceSlash(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			var splitted = text.Split('/').Select(x => x.Trim()).ToArray();
			return string.Join(" / ", splitted.Where(s => !string.IsNullOrEmpty(s)));
		}
	}
}
