using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    ///     Обязательные основные доп. поля по ролям
    /// </summary>
    public class WorkflowMainFieldRequired
    {
        /// <summary>
        /// MainField holds a numeric main-field code rather than a reference to a field record.
        /// </summary>
        public int RoleId;
        public int MainField;
    }
}
