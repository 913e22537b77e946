/*
 * Handles screenshot upload, storage and download for a popup form. Create renders the upload
 * form. UploadImage reads the raw request body, stores it as a new Screenshot row and replies with
 * its id. View sends a stored image back as a file download, and Remove deletes one and reports
 * the outcome as JSON. Each action opens and disposes its own data context.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
	public class ScreenshotController : ControllerBase
	{
		public void Create()
		{
			// The form's stylesheet and script are registered before RenderView so the popup
			// layout can include them.
			RegisterStylesheet("screenshot/form.css");
			RegisterScript("screenshot/form.js");

			LayoutPath = "~/views/layouts/popup.haml";
			TemplatePath = "~/views/screenshot/form.haml";

			RenderView();
		}

		public void UploadImage()
		{
			// A request without the TYPE header "screenshot" gets an empty response, and nothing
			// is stored.
			if (Request.Headers["TYPE"].ToString() != "screenshot")
				return;

			var name = Request.Headers["NAME"].ToString();
			var ms = new System.IO.MemoryStream();
			Request.Body.CopyToAsync(ms).Wait();
			var data = ms.ToArray();

			int maxFileSize;
			// A missing or non-numeric setting leaves maxFileSize at 0, which turns the size check
			// off.
			int.TryParse(Settings.GetFromDatabase("maxfilesize"), out maxFileSize);

			// The setting is multiplied by 1000, so a setting of 500 rejects any body over 500000
			// bytes.
			if (maxFileSize > 0 && data.Length > maxFileSize*1000)
			{
				Response.WriteAsync(string.Format(CultureInfo.InvariantCulture,
				                             ResourceHelper.GeneralResource("Screenshot.MaximumFileUpload"),
				                             maxFileSize)).Wait();
				return;
			}

			var entity = new Screenshot
				{
					Created = System.DateTime.Now,
					Image = data,
					Name = name,
				};

			using (var dc = new AlraNixDataContext())
			{
				dc.Screenshots.InsertOnSubmit(entity);
				dc.SubmitChanges();
			}

			// The reply is the new row's Id, read after SubmitChanges has run.
			Response.WriteAsync(entity.Id.ToString()).Wait();
		}

		public void View(string id)
		{
			int sid;
			// A non-numeric id leaves sid at 0.
			int.TryParse(id, out sid);
			Screenshot entity;

			using (var dc = new AlraNixDataContext())
			{
				entity = dc.Screenshots.Single(s => s.Id == sid);
			}

			Response.ContentType = "application/octet-stream";
			// FileNameStar carries the stored name in encoded form, so non-ASCII names still reach
			// the download.
			Response.Headers["Content-Disposition"] = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileNameStar = entity.Name }.ToString();

			var content = entity.Image.ToArray();

			Response.Body.WriteAsync(content).AsTask().Wait();
		}

		public void Remove(string id)
		{
			using (var dc = new AlraNixDataContext())
			{
				int sid;
				int.TryParse(id, out sid);
				var screenshot = dc.Screenshots.SingleOrDefault(s => s.Id == sid);

				try
				{
					if (screenshot != null)
					{
						dc.Screenshots.DeleteOnSubmit(screenshot);
						dc.SubmitChanges();
					}
				}
				catch (System.Exception ex)
				{
					// A failed delete is returned as an AJAXResult built from the exception rather
					// than thrown.
					RenderJson(new Common.ActionResult.AJAXResult(ex));
					return;
				}

				// An unknown id also reports IsOK, because nothing was deleted and nothing failed.
				var result = new Common.ActionResult.AJAXResult { Id = id, IsOK = true };
				RenderJson(result);
			}
		}
	}
}
