using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;

namespace AlraNix.Common.LinqToSql
{

	/// <summary>
	/// Extensions that undo pending LINQ to SQL changes, or submit changes while collecting edit
	/// conflicts.
	/// </summary>
	public static class DataContextExtensionMethods
	{


		/// <summary>
		/// Skasuje všetky inserty
		/// </summary>
		/// <param name="dc"></param>
		public static void DiscardInserts(this DataContext dc)
		{
			foreach (var item in dc.GetChangeSet().Inserts)
			{
				dc.GetTable(item.GetType()).DeleteOnSubmit(item);
			}
		}

		/// <summary>
		/// Vráti pôvodné riadky ktoré boli zmazané
		/// </summary>
		/// <param name="dc"></param>
		public static void DiscardDeletes(this DataContext dc)
		{
			foreach (var item in dc.GetChangeSet().Deletes)
			{
				dc.GetTable(item.GetType()).InsertOnSubmit(item);
			}
		}

		/// <summary>
		/// Vráti späť pôvodné hodnoty editovaných entít
		/// </summary>
		/// <param name="dc"></param>
		public static void DiscardUpdates(this DataContext dc)
		{
			List<ITable> tables = new List<ITable>();
			foreach (var item in dc.GetChangeSet().Updates)
			{
				var table = dc.GetTable(item.GetType());
				// Refresh reloads a whole table at once, so each table is refreshed only once even
				// when several updated entities belong to it.
				if (!tables.Contains(table))
				{
					tables.Add(table);
                    dc.Refresh(RefreshMode.OverwriteCurrentValues, table);
				}
			}
		}

        /// <summary>
        /// Núti zápis zmien, aj keď sú konflikty - ponechá aktuálne zmeny
        /// </summary>
        /// <param name="dc"></param>
        /// <returns>Zoznam konfliktov so stĺpcami, vlastníkmi a a predchádzajúcimi a aktuálnymi hodnotami</returns>
        public static IEnumerable<string> ForcedSubmitChanges(this DataContext dc)
        {
            List<string> results = new List<string>();
            try
            {
                // ContinueOnConflict tries every change first, so ChangeConflicts lists all
                // conflicts together instead of stopping at the first.
                dc.SubmitChanges(ConflictMode.ContinueOnConflict);
            }
            catch (ChangeConflictException)
            {
                foreach (ObjectChangeConflict occ in dc.ChangeConflicts)
                {
                    results.Add(String.Join(Environment.NewLine, occ.MemberConflicts.Select(mc => String.Format(ResourceHelper.GeneralResource("Errors.ConflictError"), mc.Member.DeclaringType, mc.Member.Name, mc.OriginalValue, mc.CurrentValue, mc.DatabaseValue))));
                    // KeepChanges keeps the current in-memory values and takes database values
                    // only for members left unedited, so the retry overwrites the other edits.
                    occ.Resolve(RefreshMode.KeepChanges);
                }

                try
                {
                    dc.SubmitChanges();
                }
                catch (ChangeConflictException)
                {
                    results.Add(ResourceHelper.GeneralResource("Errors.ConflictRepeated"));
                    // A second conflict means the data changed again between the two submits; the
                    // messages gathered so far are returned with the repeated-conflict note.
                    return results;
                }
            }
            // Also reached after a successful retry, so the conflict messages gathered in the
            // catch are returned as well.
            return results;
        }


	}

}
