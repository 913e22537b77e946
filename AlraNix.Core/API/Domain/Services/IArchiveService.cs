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
        bool UpdateUsers(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object arcUserEdit);

        /// <summary>
        /// Апдейт информации о компаниях
        /// </summary>
        bool UpdateCompanies(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object arcCompanyEdit);

        /// <summary>
        /// Апдейт информации о сервисах
        /// </summary>
        bool UpdateServices(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object arcServiceEdit);

        /// <summary>
        /// Апдейт информации об активах
        /// </summary>
        bool UpdateAssets(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object arcAssetEdit);
    }
}
