/*
 * Serves the admin screens for notification templates, open only to the "editsettings" role, on
 * top of the generic entity list controller. EntityLoaded fills ViewData for the edit form: the
 * template group, non-system extensions, the template count, whether the type already has a
 * default, the notification types to offer, and the macros read from a JSON help file.
 * BeforeSubmit stores the localized texts and moves the per-type default flag. Delete passes that
 * flag on before the base delete runs. SaveOrder renumbers SortOrder from a posted id list, and
 * the remaining actions register assets and render views.
 */
using System;
using System.IO;
using System.Linq;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Newtonsoft.Json;
using TemplateType = AlraNix.Domain.Notifications.NotificationType;

namespace AlraNix.Mvc.Controllers;

[AllowedRole(new[] { "editsettings" })]
public class NotificationTemplateController : EntityListController<NotificationTemplate, AlraNixDataContext>{
    protected override void EntityLoaded(AlraNixDataContext dc, NotificationTemplate entity){
        // TryParse leaves tempType at 0 when the form value is missing or not numeric, so the
        // fallback below handles both cases.
        int.TryParse(RequestHelper.QueryForm(Request, "notificationtemplategrouptype"), out var tempType);
        if (tempType <= 0)      
            tempType = entity.TypeId == (int)TemplateType.EmailRequest? (int)TemplateTypeTempGroup.EmailNotification: (int)TemplateTypeTempGroup.AllAlerts;
        ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
        ViewData["notificationTemplateGroupType"] = tempType;
        ViewData["CountTemplates"] = dc.NotificationTemplates.Count();
        // This counts every saved template with the same TypeId, so an edited template that is
        // itself the default also makes this true.
        ViewData["AnyDefault"] = dc.NotificationTemplates.Any(nt => nt.TypeId == entity.TypeId && nt.isDefault);
        // Sms, Email and Telegram are always offered, but EmailRequest is offered only when the
        // application tariff is Professional or Enterprise. Labels come from the resource key
        // "Notificationrule." followed by the enum name.
        var notificationsList = from TemplateType templateType in Enum.GetValues(typeof(TemplateType))
                where templateType == TemplateType.Sms || 
                    templateType == TemplateType.Email || 
                    templateType == TemplateType.Telegram || 
                    (templateType == TemplateType.EmailRequest &&
                        ((TariffPlan)AppServicesHelper.Application["tariff"] == TariffPlan.Professional ||  
                            (TariffPlan)AppServicesHelper.Application["tariff"] == TariffPlan.Enterprise)) 
                select new { Key = (int)templateType, Value = ResourceHelper.GeneralResource($"Notificationrule.{templateType}") };
        // For new templates, the group chosen on the selection page presets the type. The
        // EmailNotification group gives EmailRequest and the Sms group gives Sms, while other
        // groups leave TypeId unchanged.
        if (entity.Id <= 0){
            if (tempType == (int) TemplateTypeTempGroup.EmailNotification){
                entity.TypeId = (int)TemplateType.EmailRequest;
            }
            if (tempType == (int) TemplateTypeTempGroup.Sms){
                entity.TypeId = (int)TemplateType.Sms;
            }
        }
        
        // Any exception while reading or parsing the macro file is only logged, and in that path
        // ViewData["Macroses"] is left unset rather than set to null.
        try{
            SettingsMacros  macros;
            string pathMacro = MapPath("~/help/config_macros.json");
            if (File.Exists(pathMacro)){
                macros = JsonConvert.DeserializeObject<SettingsMacros>(File.ReadAllText(pathMacro));
                if (macros != null){
                    // Only macros whose type list contains the entity's TypeId are kept for the
                    // form.
                    ViewData["Macroses"] = macros.macroses.Where(s => s.type.Any(a => a.id == entity.TypeId)).ToList();            
                }
                else{
                    ViewData["Macroses"] = null;
                    WriteToLogHelper.Log("Неправильная структура config_macros.json", "Wrong structure config_macros.json","Убедитесь в правильной структуре файла config_macros.json","Make sure the correct file structure config_macros.json");
                }
            }
            else{
                ViewData["Macroses"] = null;
                WriteToLogHelper.Log("Ошибка чтения config_macros.json", "Error reading config_macros.json","Проверьте наличие файла с конфигурациями макросов config_macros.json","Check for a file with macros configuration config_macros.json");
            }
        }
        catch (Exception ex){
            WriteToLogHelper.Log("Ошибка чтения config_macros.json", "Error reading config_macros.json", ex.Message, ex.Message);
        }
        
        // The query runs here and builds a map from the enum's integer value to its label for the
        // type selector.
        ViewData["notificationType"] = notificationsList.Distinct().ToDictionary(s=>s.Key,s=>s.Value);
    }

    public override void Delete(){
        using (var dc = new AlraNixDataContext()) {
            var id = Convert.ToInt32(RequestHelper.QueryForm(Request, "id"));
            // The default template for a type is looked up before deletion so the flag can be
            // handed to another template of that type first.
            var template = dc.NotificationTemplates.SingleOrDefault(t => t.Id == id && t.isDefault);
            if (template != null) {
                // The template with the lowest SortOrder among the non-default ones of the same
                // type becomes the new default. This change is saved in its own context before
                // base.Delete removes the template.
                var templateList = dc.NotificationTemplates.OrderBy(t => t.SortOrder).Where(t => !t.isDefault && t.TypeId == template.TypeId).ToList();
                if (templateList.Count > 0) {
                    templateList.First().isDefault = true;
                    dc.SubmitChanges();
                }
            }
        }
        base.Delete();
    }

    protected override void BeforeSubmit(AlraNixDataContext dc, NotificationTemplate entity){
        entity.NameXml = LINQHelper.SetCurrentLanguageText(entity.Name, entity.NameXml);
        entity.SubjectXml = LINQHelper.SetCurrentLanguageText(entity.Subject, entity.SubjectXml);
        // Message is read straight from the posted "Message" field before its localized XML is
        // built from it.
        entity.Message = RequestHelper.QueryForm(Request, "Message");
        entity.MessageXml = LINQHelper.SetCurrentLanguageText(entity.Message, entity.MessageXml);
        // A new template goes to the end of the order, for example after 5 existing templates it
        // gets SortOrder 6.
        if (entity.Id == 0) entity.SortOrder = dc.NotificationTemplates.Count() + 1;
        if (entity.TypeId == (int)TemplateType.EmailRequest) entity.Subject = entity.Name;
        
        // SingleOrDefault throws if more than one template of this type is already flagged as
        // default.
        var senderTemplate = dc.NotificationTemplates.SingleOrDefault(nt => entity.TypeId == nt.TypeId  && nt.isDefault);
      
        // Checking default on this template clears the flag on the previous default of the same
        // type.
        if (entity.isDefault && senderTemplate != null && senderTemplate != entity) {
            senderTemplate.isDefault = false;
        }
        else if (!entity.isDefault && entity.Id != 0 && RequestHelper.QueryForm(Request, "isdefaulth") == "True") {
            var firstTemplate = dc.NotificationTemplates.OrderBy(t=> t.SortOrder).FirstOrDefault(t=> !t.isDefault && t.TypeId == entity.TypeId);
            if (firstTemplate != null) {
                firstTemplate.isDefault = true;
            }
        }
    }

    public override void RegisterFormScripts(){
        base.RegisterFormScripts();
        RegisterScript("notificationtemplate/notificationtemplate.js");
    }

    public override void List(){
        RegisterScript("jquery-ui.min.js", "notificationtemplate/list.js");
        RegisterStylesheet();
        RegisterStylesheet("notification/notification.css");
        // Group type 1 is used when the parameter is absent, and Convert.ToInt32 throws on a
        // non-numeric value.
        ViewData["templateType"] = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "notificationtemplategrouptype")) ? Convert.ToInt32(RequestHelper.QueryForm(Request, "notificationtemplategrouptype")) : 1;
        using (var dc = new AlraNixDataContext()){
            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
        }
        base.List();
    }

    public void SaveOrder(){
        // Posted ids get SortOrder 1, 2, 3 in the order received. Ids with no matching template
        // are skipped and use no number, so [7, 99, 3] with 99 missing gives 7→1 and 3→2.
        var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
        var count = 1;
        try {
            using (var dc = new AlraNixDataContext()) {
                foreach (var id in ids) {
                    var template = dc.NotificationTemplates.SingleOrDefault(nt => nt.Id == id);
                    if (template != null) {
                        template.SortOrder = count;
                        count++;
                    }
                }
                // All new positions are saved in one SubmitChanges call.
                dc.SubmitChanges();
            }
        }
        catch (Exception ex)
        {
            // After an error only the error result is rendered.
            RenderJson(new AJAXResult(ex));
            return;
        }
        RenderJson(new AJAXResult());
    }

    public void SelectNotificationTemplateGroupType(){
        // Renders the page where the template group is chosen before creating a template.
        LayoutPath = @"~/views/layouts/page.haml";
        TemplatePath = @"~/views/notificationtemplate/selecttemplate.haml";
        RegisterStylesheet("notification/notification.css");
        RenderView();
    } 
    public void Preview(){
        ViewData["messageBody"] = RequestHelper.QueryForm(Request, "messageBody");
        // The posted message body is rendered on its own, without a layout.
        LayoutPath = "none";
        TemplatePath = @"~/views/notificationtemplate/preview.haml";
        RenderView();
    } 
}
