/*
 * Report parameters with a task filter; Init adds nothing, so callers set TaskFilter themselves.
 */
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
	public class ExecutorReportParam : ReportParam
	{
		public Filter<Task> TaskFilter { get; set; }

		public override void Init(System.Collections.Specialized.NameValueCollection state)
		{
			base.Init(state);
		}
	}
}
