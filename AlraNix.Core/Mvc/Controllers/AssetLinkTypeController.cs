/*
 * Manages asset link types on top of a generic entity list controller. List adds the page's
 * scripts and stylesheet, then hands off to the base listing. EntityLoaded gives the edit view a
 * dictionary of link type labels. BeforeSubmit cleans the text fields and stores an uploaded icon
 * scaled to 16 by 16. SaveOrder rewrites sort positions from a posted id list and answers with a
 * JSON result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using SixLabors.ImageSharp;

namespace AlraNix.Mvc.Controllers
{
    [AllowedTariff("SaaSPlus")]
    [AllowedRole("editassets")]
    public class AssetLinkTypeController : EntityListController<AssetLinkType, AlraNixDataContext>
    {
        public override void List()
        {
            RegisterScript(new[]
            {
                "jquery-ui.min.js",
                "assetlinktype/list.js"
            });
            RegisterStylesheet(new[] { "assetlinktype/list.css" });

            base.List();
        }
        
        protected override void EntityLoaded(AlraNixDataContext dc, AssetLinkType entity)
        {
            RegisterScript(new[]
            {
                "assetlinktype/assetlinktype.js"
            });

            // Maps each enum member's integer value to a localized label looked up as
            // "Asset.<member name>"; ToDictionary throws if two members share a value.
            var assetLinkLabel = Enum.GetValues(typeof(AssetLinkTypeEnum))
                .Cast<AssetLinkTypeEnum>()
                .ToDictionary(x => (int)x, 
                    x => ResourceHelper.GeneralResource($"Asset.{x}"));

            ViewData["assetLinkType"] = assetLinkLabel;
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, AssetLinkType entity)
        {
            entity.Name = XSSHelper.ClearXXS(entity.Name);
            entity.Description = XSSHelper.ClearXXS(entity.Description);

            // A new entity (Id 0) must arrive with at least one uploaded file; an edit may keep
            // its existing image.
            if (Request.Form.Files.Count == 0 && entity.Id == 0)
                throw new ArgumentException(ResourceHelper.GeneralResource("Settings.ImageFileNotSpecified"));

            var allowedExtentions = new[] { "jpg", "gif", "png", "bmp", "ico" };
            if (Request.Form.Files["file16"] != null && Request.Form.Files["file16"].Length > 0)
            {
                var img = Request.Form.Files["file16"];
                var ext = Path.GetExtension(img!.FileName);
                // The stored name is a new GUID plus the client's extension, so "logo.png" becomes
                // "<guid>.png"; the extension check runs on this generated name.
                var fileName = $"{Guid.NewGuid()}{ext}";
                if (!LINQHelper.CheckExtentionValid(fileName, allowedExtentions))
                    throw new ArgumentException(String.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"), string.Join(", ", allowedExtentions)));
                var path_16 = MapPath($"~/img/horizontallinks/{fileName}");

                entity.Image16 = fileName;
                // The entity keeps only the file name; the scaled image itself goes to the mapped
                // folder.
                var image = ImageHelper.ScaleImage(img.OpenReadStream(), 16, 16);
                image.Save(path_16);
                entity.LinkKeyId = 1;
            }
        }

        public void SaveOrder()
        {
            var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));

            // Positions start at 1 and advance only for ids that exist, so ids 5, 99, 7 with 99
            // missing give 5 order 1 and 7 order 2.
            int order = 1;

            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    foreach (var id in ids)
                    {
                        var entity = dc.AssetLinkTypes.SingleOrDefault(s => s.Id == id);
                        if (entity == null) continue;
                        entity.SortOrder = order;
                        order++;
                    }

                    // All new orders are submitted together; any exception skips the success
                    // result and returns an error result instead.
                    dc.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
                return;
            }
            RenderJson(new AJAXResult());
        }
    }
}
