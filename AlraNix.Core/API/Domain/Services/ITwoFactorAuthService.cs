/*
 * Declares second-factor checks for an identity: Need2Fa asynchronously returns whether a second
 * factor applies, and Check2FaKey tests a supplied key.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

public interface ITwoFactorAuthService
{
    bool Check2FaKey(IAlraNixIdentity identity, AlraNixDataContext dc, string key);
    System.Threading.Tasks.Task<bool> Need2Fa(IAlraNixIdentity identity, AlraNixDataContext dc);
}
