using System.Globalization;
using System.Linq;
using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	public class ScreenshotController : ControllerBase
	{
		public void Create()
		{
			RegisterStylesheet("screenshot/form.css");
			RegisterScript("screenshot/form.js");

			LayoutPath = "~/views/layouts/popup.haml";
			TemplatePath = "~/views/screenshot/form.haml";

			RenderView();
		}

		public void UploadImage()
		{
			if (Request.ServerVariables["HTTP_TYPE"] != "screenshot")
				return;

			var name = Request.ServerVariables["HTTP_NAME"];
			var data = Request.BinaryRead(Request.TotalBytes);

			int maxFileSize;
			int.TryParse(Settings.GetFromDatabase("maxfilesize"), out maxFileSize);

			if (maxFileSize > 0 && Request.TotalBytes > maxFileSize*1000)
			{
				Response.Write(string.Format(CultureInfo.InvariantCulture,
				                             ResourceHelper.GeneralResource("Screenshot.MaximumFileUpload"),
				                             maxFileSize));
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

			Response.Write(entity.Id);
		}

		public void View(string id)
		{
			int sid;
			int.TryParse(id, out sid);
			Screenshot entity;

			using (var dc = new AlraNixDataContext())
			{
				entity = dc.Screenshots.Single(s => s.Id == sid);
			}

			Response.ContentType = "application/octet-stream";
			Response.AppendHeader("Content-Disposition", "attachment;filename=" + entity.Name);
			Response.HeaderEncoding = System.Text.Encoding.GetEncoding("windows-1251");
			Response.ContentEncoding = System.Text.Encoding.GetEncoding("windows-1251");

			var content = entity.Image.ToArray();

			Response.BinaryWrite(content);
			Response.Flush();
			Response.End();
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
					RenderJson(new ActionResult.AJAXResult(ex));
					return;
				}

				var result = new ActionResult.AJAXResult { Id = id, IsOK = true };
				RenderJson(result);
			}
		}
	}
}
