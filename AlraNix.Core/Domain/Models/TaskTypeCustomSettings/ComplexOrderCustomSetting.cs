using System.Linq;
using Newtonsoft.Json;

namespace AlraNix.Domain.Models.TaskTypeCustomSettings
{
    /// <summary>
    /// Complex order setting of a task type (stored as JSON): whether the created sub-tasks get
    /// their executors and executor group assigned automatically.
    /// </summary>
    public class ComplexOrderCustomSetting : ICustomSetting
    {
        public bool AutoAssignExecutors { get; set; }

        public bool AutoAssignExecutorGroup { get; set; }

        public void InitByString(string source)
        {
            if (!string.IsNullOrWhiteSpace(source))
                JsonConvert.PopulateObject(source, this);
        }

        public string ToStringForListView()
        {
            return string.Join(", ", new[]
            {
                AutoAssignExecutors ? ResourceHelper.GeneralResource("ComplexOrder", "AutoAssignExecutors") : null,
                AutoAssignExecutorGroup ? ResourceHelper.GeneralResource("ComplexOrder", "AutoAssignExecutorGroup") : null
            }.Where(s => s != null));
        }
    }
}
