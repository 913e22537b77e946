/*
 * Declares how device tokens are added for an identity from a device model and removed by device
 * type and token string, with removal returning bool.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Токены.
/// </summary>
public interface ITokenService
{
    void AddToken(IAlraNixIdentity identity, AlraNixDataContext dc, UserDeviceEdit model);
    bool DeleteToken(IAlraNixIdentity identity, AlraNixDataContext dc, string deviceType, string token);
}
