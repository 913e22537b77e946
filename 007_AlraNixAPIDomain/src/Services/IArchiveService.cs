using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// Bulk updates of archived users, companies, services and assets; each returns whether the
    /// update went through.
    /// </summary>
    public interface IArchiveService
    {
        /// <summary>
        /// Апдейт информации о пользователе
        /// </summary>
        bool UpdateUsers(IntraServiceDataContext intraServiceDataContext, IIntraServicePrincipal principal, object arcUserEdit);

        /// <summary>
        /// Апдейт информации о компаниях
        /// </summary>
        bool UpdateCompanies(IntraServiceDataContext intraServiceDataContext, IIntraServicePrincipal principal, object arcCompanyEdit);

        /// <summary>
        /// Апдейт информации о сервисах
        /// </summary>
        bool UpdateServices(IntraServiceDataContext intraServiceDataContext, IIntraServicePrincipal principal, object arcServiceEdit);

        /// <summary>
        /// Апдейт информации об активах
        /// </summary>
        bool UpdateAssets(IntraServiceDataContext intraServiceDataContext, IIntraServicePrincipal principal, object arcAssetEdit);
    }
}
