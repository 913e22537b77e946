using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Web.API.Controllers.Base;

namespace AlraNix.Web.API.Controllers
{
    /// <summary>
    /// Serves the files of requests the caller may see, and takes uploads whose ids are then sent
    /// as FileTokens of a request.
    /// </summary>
    public class TaskFileController : FileController<ITaskFileService>
    {
        public TaskFileController(ITaskFileService service, AlraNixDataContext dc) : base(service, dc) { }
    }
}
