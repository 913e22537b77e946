/*
 * Reads a filter by id in three forms: as a string, as the Filter entity, or as its name alone.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Services
{
    public interface ITaskFilterService
    {
        public string GetFilter(AlraNixDataContext dc, int id);
        public Filter GetFilterEntity(AlraNixDataContext dc, int id);
        string GetFilterName(AlraNixDataContext dc, int id);
    }
}
