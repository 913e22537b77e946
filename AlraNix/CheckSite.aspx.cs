/*
 * Reports a health status as plain text for this web application. It opens the data context and
 * either verifies a supplied login and password or checks that any user exists. It can then append
 * system information about the API flag, tariff and executor limit. It always writes a "Status:"
 * line followed by whether the request arrived over HTTPS. Credentials are matched against stored
 * users first, then through the login service when LDAP authentication is enabled. If anything
 * throws, the exception's message takes the place of the status in the same output format.
 */
namespace AlraNix
{
    using System;
    using System.Configuration;
    using System.Linq;
    using System.Web;

    using AlraNix.Domain.Models;

    public partial class CheckSite : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var https = Request.IsSecureConnection;
            var status = "";
            // LDAP is enabled only when the setting equals "true" in any letter case; a missing or
            // empty setting leaves it disabled.
            var ldapAuthentication = !String.IsNullOrEmpty(ConfigurationManager.AppSettings["LDAPAuthentication"]) &&
                                     ConfigurationManager.AppSettings["LDAPAuthentication"].ToUpperInvariant() == "TRUE";
            // Missing parameters become empty strings before trimming, so a value made only of
            // spaces counts as absent in the check below.
            var loginParameter = (String.IsNullOrEmpty(Request["login"])
                                     ? String.Empty
                                     : Request["login"]).Trim();
            var passParameter = (String.IsNullOrEmpty(Request["password"])
                                     ? String.Empty
                                     : Request["password"]).Trim();

            try
            {
                using (var context = new AlraNixDataContext())
                {
                    if (!String.IsNullOrEmpty(loginParameter) && !String.IsNullOrEmpty(passParameter))
                    {
                        // The login is compared without regard to case, while the password must
                        // match exactly.
                        var user = context.Users.FirstOrDefault(
                            x => x.Login.ToUpper() == loginParameter.ToUpper() && x.Password == passParameter);
                        if (user == null && ldapAuthentication)
                        {
                            user = new Domain.Services.LoginService(context, new Domain.Services.SettingsService(), null).GetLdapUser(loginParameter, passParameter);
                        }

                        if (user == null)
                            status = "wrong password";
                        else
                            status = "OK";
                    }
                    else
                    {
                        // Without both credentials, the page only confirms that the Users table
                        // has at least one row; otherwise it reports a fixed message.
                        status = context.Users.FirstOrDefault() != null ? "OK" : "Отсутсвует пользователи в БД";
                    }

                    // Any non-empty systemInformation value adds the extra fields, whatever its
                    // content.
                    if (!String.IsNullOrEmpty(Request["systemInformation"]))
                    {
                        bool includeApi = context.SystemFields.Any(
                            x => x.Key.ToLower() == "includeapi" && x.Value.ToLower() == "true");
                        // The tariff is read from application state, and the cast assumes it was
                        // stored there as a TariffPlan.
                        Domain.TariffPlan tariff = (Domain.TariffPlan)HttpContext.Current.Application["tariff"];
                        var maxExecFieldModel = context.SystemFields.FirstOrDefault(
                            x => x.Key.ToLower() == "maxexecutors");
                        var maxExecutors = maxExecFieldModel == null ? "" : maxExecFieldModel.Value;
                        // Professional plans always report the localized no-limits text,
                        // overriding any stored maxexecutors value.
                        if (tariff == Domain.TariffPlan.Professional || tariff == Domain.TariffPlan.Professional500)
                        {
                            maxExecutors = ResourceHelper.GeneralResource("SystemInfo.NoLimits");
                        }
                        else if (String.IsNullOrEmpty(maxExecutors))
                        {
                            // These per-tariff defaults apply only when no maxexecutors value is
                            // stored; any tariff not listed gets an empty limit.
                            switch (tariff)
                            {
                                case Domain.TariffPlan.Start:
                                    maxExecutors = "3";
                                    break;

                                case Domain.TariffPlan.Light10:
                                    maxExecutors = "1";
                                    break;

                                case Domain.TariffPlan.Start10:
                                    maxExecutors = "50";
                                    break;

                                case Domain.TariffPlan.Light:
                                    maxExecutors = "5";
                                    break;

                                default:
                                    maxExecutors = "";
                                    break;
                            }
                        }

                        // For example, status "OK" with the API included, the Start tariff and no
                        // stored limit gives "OK|APIInclude:True|Tariff:Start|MaxExecutors:3|".
                        status = string.Format(
                            "{3}APIInclude:{0}|Tariff:{1}|MaxExecutors:{2}|",
                            includeApi,
                            tariff,
                            maxExecutors,
                            string.IsNullOrEmpty(status) ? "" : status + "|"
                            );
                    }
                    // A successful run writes, for example, "Status: OK " followed by a newline
                    // and then "HTTPS:False".
                    Response.Write(String.Format("Status: {2} {1}HTTPS:{0}", https, Environment.NewLine, status));
                }
            }
            catch (Exception ex)
            {
                Response.Write(String.Format("Status: {2} {1}HTTPS:{0}", https, Environment.NewLine, ex.Message));
            }
        }
    }
}
