/*
 * Contract for loading assets and handling asset notifications. GetAll returns an IQueryable that
 * can be composed further before it runs. Its serviceId defaults to -1 and its search to null.
 * ProcessNotification takes the previous owner id as a nullable int.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public interface IAssetService
    {
        public IQueryable<Asset> GetAll(AlraNixDataContext dc, int serviceId = -1, string search = null);


        public Asset Get(AlraNixDataContext dc, int id);
        public void ProcessNotification(AlraNixDataContext dc, Asset asset, int? oldOwnerId);
    }
}
