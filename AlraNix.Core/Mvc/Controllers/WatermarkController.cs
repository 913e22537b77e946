/*
 * Manages one watermark image in the settings area. Every action works with the first stored
 * watermark. BeforeSubmit stores an uploaded file LZMA-compressed, View opens that watermark or
 * the create form if none exists, and ViewFile sends its bytes back as a download.
 */
using System.Globalization;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editsettings")]
    public class WatermarkController : EntityListController<Watermark, AlraNixDataContext>
    {
        protected override void EntityLoaded(AlraNixDataContext dc, Watermark entity)
        {
            ViewData["locations"] = dc.WatermarkLocations.Select(l => l).ToList();
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, Watermark entity)
        {
            // Only the first posted file is used; with no file, the stored Image is left as it
            // was.
            var file = Request.HasFormContentType ? Request.Form.Files.FirstOrDefault() : null;
            if (file != null)
                entity.Image = LZMA.Compressor.CompressBytes(RequestHelper.GetPostedFileContent(file, 0));
        }

        /// <summary>
        /// With no watermark stored, this shows the create form instead, so a single record is
        /// edited.
        /// </summary>
        public void View()
        {
            using (var dc = new AlraNixDataContext())
            {
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
                var watermark = dc.Watermarks.FirstOrDefault();
                if (watermark == null)
                {
                    Create();
                    return;
                }

                View(watermark.Id.ToString(CultureInfo.InvariantCulture));
            }
        }

        public void ViewFile()
        {
            using (var dc = new AlraNixDataContext())
            {
                var watermark = dc.Watermarks.FirstOrDefault();
                if (watermark == null)
                    return;

                Response.ContentType = "application/octet-stream";
                Response.Headers.Add("Content-Disposition", "attachment;filename=watermark");
                byte[] image;
                // Stored bytes that fail LZMA extraction are sent as they are.
                try
                {
                    image = LZMA.Extractor.ExtractBytes(watermark.Image.ToArray());
                }
                catch
                {
                    image = watermark.Image.ToArray();
                }
                Response.Body.WriteAsync(image).GetAwaiter().GetResult();
            }
        }
    }
}
