namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    ///     Обязательные доп. поля по ролям
    /// </summary>
    public class WorkflowTypeFieldsRequired
    {
        /// <summary>
        /// One instance pairs one role with one task type field that becomes required for that
        /// role.
        /// </summary>
        public int RoleId;
        public int TaskTypeFieldId;
    }
}
