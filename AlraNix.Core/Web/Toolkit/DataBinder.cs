using System;
using System.Collections;
using System.Data;

namespace AlraNix.Web.Toolkit
{
	/// <summary>Reads fields of the items of a data source by (dotted) property name.</summary>
	public static class DataBinder
	{
		public static object Eval(object item, string expression)
		{
			foreach (var name in expression.Split('.'))
			{
				if (item == null) return null;
				var p = item.GetType().GetProperty(name);
				if (p == null) throw new ArgumentException($"{item.GetType().Name} has no property {name}");
				item = p.GetValue(item);
			}
			return item;
		}

		/// <summary>A table whose column 0 (named valueField) holds the values and column 1 (named textField) the texts.</summary>
		public static DataTable EvalDataSource(this object dataSource, string textField, string valueField)
		{
			return EvalDataSourceForTreeView(dataSource, textField, valueField, null);
		}

		/// <summary>As EvalDataSource, with the tree level in column 2 (named levelField).</summary>
		public static DataTable EvalDataSourceForTreeView(object dataSource, string textField, string valueField, string levelField)
		{
			var table = new DataTable();
			table.Columns.Add(valueField, typeof(object));
			table.Columns.Add(textField == valueField ? textField + "_text" : textField, typeof(object));
			if (levelField != null) table.Columns.Add(levelField, typeof(object));
			if (dataSource == null) return table;
			foreach (var item in (IEnumerable)dataSource)
			{
				var row = table.NewRow();
				row[0] = Eval(item, valueField) ?? DBNull.Value;
				row[1] = Eval(item, textField) ?? DBNull.Value;
				if (levelField != null) row[2] = Eval(item, levelField) ?? DBNull.Value;
				table.Rows.Add(row);
			}
			return table;
		}
	}
}
