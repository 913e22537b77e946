/*
 * Sends a file stored with an imported mail as a download, but only after confirming the current
 * identity may view the task that mail belongs to.
 */
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Threading;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Mvc.Controllers
{
	[Security]
	public class ImportMailController : EntityListController<ImportMail, AlraNixDataContext>
	{
		public void ViewFile(string fileid)
		{
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				int fid;
				// An id that does not parse leaves fid at 0.
				int.TryParse(fileid, out fid);
				Task task = (from s in dc.ImportMails
					where s.MailFileId != null && s.MailFileId == fid
					select s.Task).FirstOrDefault<Task>();
				// A missing task, or one the identity cannot view, ends in 403 before the file is
				// read.
				if (task == null || !task.CanView(dc, base.Identity))
				{
					throw new AlraNixWebException(403);
				}
				ImportMailMessageFile file = dc.ImportMailMessageFiles.Single(f => f.Id == fid);
				base.Response.ContentType = "application/octet-stream";
				// The name is percent-encoded in the UTF-8 filename* form, so non-ASCII names
				// reach the browser intact.
				base.Response.Headers.Add("Content-Disposition", "attachment;filename*=UTF-8''" + UrlEncoder.Default.Encode(file.Name));
				base.Response.Body.WriteAsync(file.Content, default(CancellationToken)).GetAwaiter().GetResult();
			}
		}
	}
}
