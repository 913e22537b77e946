/*
 * Turns a query's entities into a DataTable of formatted cells for display or Excel export, and
 * sums marked columns. GetDataTable makes a column per visible and system column, asks a formatter
 * (FormatRow by default) for one template per column, fills it from each entity and passes every
 * added row to an optional callback. CalculateTotal reads values from entity properties, falling
 * back to the built table.
 */
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Reflection;
using static AlraNix.Domain.Helpers.EntityFormAttributeGroupHelpers;

namespace AlraNix.Domain.Services
{
  public class TableDataService : ITableDataService
  {
		/// <summary>
		/// Every cell is an ElvetixTableColumnData. Column ids must be unique across visible and
		/// system columns, because adding a duplicate name throws.
		/// </summary>
		public DataTable GetDataTable<TDataContext>(
	     TDataContext dc,
	     IQueryable query,
	     TableState tableState,
	     bool excel,
	     Func<object, TableState, bool, NameValueCollection> formatRow,
	     Action<TDataContext, TableState, object, DataRow> rowAdded = null)
	     where TDataContext : DbContext
	  {
			if(formatRow == null) {
				formatRow = FormatRow;
			}
	    var dataTable = new DataTable();
			var columns = tableState.VisibleColumns;
			var syscolumns = tableState.SystemColumns;
	    var quotedPrimaryKey = tableState.PrimaryKey;
      var type = typeof(ElvetixTableColumnData);

	    // Columns are added in the order visible, system, primary key, RowClass.
	    foreach(var column in columns)  dataTable.Columns.Add(column.Id, type);
			foreach(var column in syscolumns)  dataTable.Columns.Add(column.Id, type);

			if(!string.IsNullOrEmpty(quotedPrimaryKey) && columns.All(vc => vc.Id != quotedPrimaryKey)) {
				dataTable.Columns.Add(quotedPrimaryKey, type);
			}

      if(tableState.HasRowClass) dataTable.Columns.Add("RowClass");

      var props = query.ElementType.GetProperties();
      foreach(object entity in query)
      {
	      var row = dataTable.NewRow();
        var formattedRow = formatRow(entity, tableState, excel);
        var index = 0;

        // row[index] fills cells by position, not by key, so the n-th key of the formatter's
        // collection lands in the n-th column; FormatRow yields keys in the column order above, a
        // custom formatRow must too, and more keys than columns throws.
        foreach(string key in formattedRow.Keys)
        {
          var value = formattedRow[key];
					var col = columns.FirstOrDefault(p => p.Id == key) ?? syscolumns.FirstOrDefault(p => p.Id == key);
          var replacedValue = LINQHelper.ParseFormat(value, entity, props);
					// For HTML-replaced columns outside Excel export, text is run through
					// ReplaceBr and "&nbsp;" entities are removed.
					if(col != null && col.IsReplaceHtml && !excel) {
						replacedValue = replacedValue.ReplaceBr();
						replacedValue = replacedValue.Replace("&nbsp;", "");
					}

          row[index] = new ElvetixTableColumnData(){ Value = replacedValue };
          index++;
        }

        dataTable.Rows.Add(row);
				if(rowAdded != null)
										rowAdded(dc, tableState, entity, row);
	    }
			return dataTable;
		}

	  public virtual NameValueCollection FormatRow(object entity, TableState tableState, bool excel)
	  {
			NameValueCollection nameValues = new NameValueCollection();

			var columns = tableState.VisibleColumns;
			var syscolumns = tableState.SystemColumns;

			foreach(var column in columns) {
				if(excel) {
					nameValues[column.Id] = column.ExcelFormat ?? $"{{@{column.Id}}}";
				} else {
					nameValues[column.Id] = column.Format ?? $"{{@{column.Id}}}";
				}
			}
	    foreach(var column in syscolumns)
	    {
		    if(excel)
		    {
			    nameValues[column.Id] = column.ExcelFormat ?? $"{{@{column.Id}}}";
		    }
		    else
		    {
					nameValues[column.Id] = column.Format ?? $"{{@{column.Id}}}";
				}
			}

			if(!string.IsNullOrEmpty(tableState.PrimaryKey) && columns.All(vc => vc.Id != tableState.PrimaryKey)) {
				nameValues[tableState.PrimaryKey] = $"{{@{tableState.PrimaryKey}}}";
			}

      if(tableState.HasRowClass) nameValues["RowClass"] = "{@RowClass}";
      
      return nameValues;
    }

    public IDictionary<string, decimal> CalculateTotal(IQueryable query, DataTable dt, TableState tableState)
    {
			var columns = tableState.VisibleColumns;

			var total = new Dictionary<string, decimal>();
			decimal averagevaluerow = 0;
			foreach(var col in columns.Where(col => col.CountTotal)) {
				PropertyInfo prop = null;
				decimal sum = 0;
				int i = 0;
				int cntcolsum = 0;
				foreach(object ent in query) {
					// The property is resolved once, from the first entity; if it lacks one named
					// by the column id, every row reads the table cell at the same position, so
					// the query must yield rows in the order the table was built. Each totalled
					// column enumerates the query again.
					if(i == 0 && prop == null) {
						prop = ent.GetType().GetProperty(col.Id);
					}

					object val = prop != null ? prop.GetValue(ent, null) : dt.Rows[i][col.Id];
					if(val is ElvetixTableColumnData cellData) val = cellData.Value;
					if (val != null && val != DBNull.Value)
					{
						sum += Convert.ToDecimal(val);
						// averageevaluation is averaged, not summed: 4, 5 and 3 give 12 / 3 = 4;
						// one value gives itself, none gives 0.
						if (col.Id == "averageevaluation")
						{
							cntcolsum++;
							averagevaluerow += Convert.ToDecimal(val);
						}
						
					}
					i++;
				}
				if (col.Id != "averageevaluation")
							total[col.Id] = sum;
						else {
							total[col.Id] = cntcolsum > 1 ? averagevaluerow / cntcolsum : averagevaluerow; 
						}
				
			}

			// Returns null, not an empty map, when no total is above zero, including when no
			// column has CountTotal.
			if(!total.Any(t => t.Value > 0)) {
				return null;
			}

			return total;
		}

  }
}
