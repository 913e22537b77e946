/*
 * Declares the telephony operations run against the data context: a password check, a route string
 * for a client and call type, and notices of incoming and accepted calls that return bool.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services;

public interface IAsteriskService
{
    bool CheckPassword(AlraNixDataContext dc, string password);
    string GetRouteString(AlraNixDataContext dc, string client, string type);
    bool IncomingCall(AlraNixDataContext dc, string client, string ext, string callerid);
    bool CallAccepted(AlraNixDataContext dc, string client, string callerid, string operatorPhone);
}
