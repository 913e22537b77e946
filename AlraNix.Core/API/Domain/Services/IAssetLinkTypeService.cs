/*
 * Declares how asset link types are listed as views and created from an untyped edit on behalf of
 * a principal.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Collections.Generic;

namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// Reads and creates asset link types.
    /// </summary>
    public interface IAssetLinkTypeService
    {
        List<AssetLinkTypeView> GetAll(AlraNixDataContext dc);

        /// <summary>
        /// The edit is passed as object, so its expected shape is fixed by each implementation.
        /// </summary>
        AssetLinkTypeView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, object edit);
    }
}
