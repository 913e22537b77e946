/*
 * Reads saved filters by id from the given data context; each method runs its own query, and none
 * throws for an unknown id.
 */
using System.Linq;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Services
{
    public class TaskFilterService : ITaskFilterService
    {
        /// <summary>
        /// Returns an empty string both when no filter matches and when its serialized text is
        /// null.
        /// </summary>
        public string GetFilter(AlraNixDataContext dc, int id)
        {
            string ret = string.Empty;
            
            var filter = dc.Filter.FirstOrDefault(f => f.Id == id);
            ret = filter?.SerializeFilter ?? string.Empty;

            return ret;
        }

        public Filter GetFilterEntity(AlraNixDataContext dc, int id)
        {
            return dc.Filter.FirstOrDefault(f => f.Id == id);
        }

        public string GetFilterName(AlraNixDataContext dc, int id)
        {
            return dc.Filter.FirstOrDefault(f => f.Id == id)?.Name ?? string.Empty;
        }
    }
}
