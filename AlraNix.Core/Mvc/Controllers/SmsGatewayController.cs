/*
 * Manages the stored SMS gateways for users with the editsettings role. View picks the gateway to
 * open, and EntityLoaded fills the form with all gateways and the enabled one. GetGateway returns
 * one gateway as JSON without its password, and BeforeSubmit leaves at most the submitted gateway
 * enabled. VerifySmsServer sends a test message using the values in the form, falls back to the
 * stored password, and reports the outcome as an AJAXResult. Each action opens its own
 * AlraNixDataContext.
 */
using System;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Domain.Sms;
using AlraNix.Security;
using AlraNix.Common.ActionResult;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editsettings")]
    class SmsGatewayController : EntityListController<SmsGateway, AlraNixDataContext>
    {
        /// <summary>
        /// Opens the enabled gateway, else the first stored one; with no gateways at all, a separate
        /// page is shown instead of an empty form.
        /// </summary>
        public void View()
        {
            using (var dc = new AlraNixDataContext())
            {
            	// Disabled sorts false first, so an enabled gateway wins. For example, Id 1
            	// disabled and Id 3 enabled gives 3, and when all are disabled the lowest Id is
            	// taken.
            	var id = dc.SmsGateways.OrderBy(s => s.Disabled).ThenBy(s => s.Id).FirstOrDefault();
            	if (id == null)
            	{
            		NoGateways();
            		return;
            	}
                // The id is formatted with the invariant culture and passed to the string overload
                // of View.
                View(id.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        protected override void EntityLoaded(AlraNixDataContext dc, SmsGateway entity)
        {
            RegisterScript("smsgateway/form.js");
            ViewData["gateways"] = dc.SmsGateways.ToList();
            // SingleOrDefault expects at most one enabled gateway, which BeforeSubmit maintains;
            // when none is enabled the value is null.
            ViewData["selectedGateway"] = dc.SmsGateways.SingleOrDefault(s => !s.Disabled);
        }
        
        private  void NoGateways()
        {
            LayoutPath = "~/views/layouts/page.haml";
            TemplatePath = "~/views/smsgateway/nogateways.haml";
            RenderView();
        }

        public void GetGateway()
        {
            int id;
            // A missing or non-numeric id leaves 0, and the action then returns without writing
            // any response.
            int.TryParse(RequestHelper.QueryForm(Request, "id"), out id);
            if (id == 0)
                return;
            using (var dc = new AlraNixDataContext())
            {
                SmsGateway result = dc.SmsGateways.SingleOrDefault(s => s.Id == id);
                if (result == null)
                    return;
                // The password is blanked on the loaded object before it is serialized, and no
                // SubmitChanges follows in this action.
                result.Password = string.Empty;
                RenderJson(result);
            }
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, SmsGateway entity)
        {
            int gatewayId;
            // TryParse leaves 0 for a missing or non-numeric selectedgateway, and that is the case
            // that calls DiscardChanges.
            int.TryParse(RequestHelper.QueryForm(Request, "selectedgateway"), out gatewayId);
            if (gatewayId == 0)
            {
            	dc.DiscardChanges();
            }
            // Every enabled gateway is disabled first, and the submitted entity is re-enabled only
            // when a gateway was selected, so at most one stays enabled.
            foreach (var gateway in dc.SmsGateways.Where(sg => !sg.Disabled))
            {
                gateway.Disabled = true;
            }
            if (gatewayId > 0)
            {
                entity.Disabled = false;
            }
            dc.SubmitChanges();
        }

        public void VerifySmsServer()
        {
            // All five fields are required, and only password may be left blank.
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "sender")) || string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "login")) ||
                string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "gateway")) || string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "phone")) || string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
            {
                RenderJson(new AJAXResult{IsOK = false, Description = ResourceHelper.GeneralResource("Sms.RequiredFieldsError")});
                return;
            }
            using (var dc = new AlraNixDataContext())
            {
                // The string form of Id is compared with the raw form value, so "5" finds Id 5 but
                // "05" does not.
                var storedGateway = dc.SmsGateways.First(s => s.Id.ToString() == RequestHelper.QueryForm(Request, "id"));
                var password = RequestHelper.QueryForm(Request, "password");
                if (string.IsNullOrEmpty(password))
                {
                    // The stored password is only sent to the gateway address it was saved with.
                    if (!string.Equals(storedGateway.Uri, RequestHelper.QueryForm(Request, "gateway"), StringComparison.Ordinal))
                    {
                        RenderJson(new AJAXResult{IsOK = false, Description = ResourceHelper.GeneralResource("Sms.RequiredFieldsError")});
                        return;
                    }
                    password = storedGateway.Password;
                }
                // The test gateway takes sender, login and address from the form but takes its
                // Name from the stored record, because Name selects the sending protocol below.
                var gateway = new SmsGateway
                                  {
                                      Sender = RequestHelper.QueryForm(Request, "sender"),
                                      Login = RequestHelper.QueryForm(Request, "login"),
                                      Password = password,
                                      Uri = RequestHelper.QueryForm(Request, "gateway"),
                                      Name = storedGateway.Name
                                  };

                var notification = new Notification
                                       {
                                           InsertDate = DateTime.Now,
                                           Body = ResourceHelper.GeneralResource("Sms.TestMessage"),
                                           Recipient = RequestHelper.QueryForm(Request, "phone")
                                       };
                try
                {
                    // "MTC" posts form data and "MTC Маркетолог" posts JSON; any other name builds
                    // an XML request from the templates under ~/xml/sms.
                    if (gateway.Name == "MTC")
                    {
                        Sms.PostSms(Sms.GeneratePostDataForMts(notification, gateway), gateway, notification);
                    }
                    else if (gateway.Name == "MTC Маркетолог")
                    {
                        Sms.PostSmsAsJson(Sms.GeneratePostDataForMtsMarketolog(notification, gateway), gateway, notification);
                    }
                    else
                    {
                        Sms.PostSmsXml(Sms.GenerateFromXml(notification, MapPath("~/xml/sms"), gateway), gateway, notification);
                    }
                }
                catch (SmsException ex)
                {
                    // SmsException carries messages in two languages, and the Russian one is used
                    // when Language is "RU", the English one otherwise.
                    RenderJson(new AJAXResult { IsOK = false, Description = string.Format(ResourceHelper.GeneralResource("Sms.ErrorSending"), Language == "RU" ? ex.ExceptionMessageRu : ex.ExceptionMessageEn) });
                    return;
                }
                catch (Exception ex)
                {
                    RenderJson(new AJAXResult { IsOK = false, Description = string.Format(ResourceHelper.GeneralResource("Sms.ErrorSending"), ex.Message) });
                    return;
                }
                RenderJson(new AJAXResult { IsOK = true, Description = ResourceHelper.GeneralResource("Sms.SmsSend") });
            }
        }
    }
}
