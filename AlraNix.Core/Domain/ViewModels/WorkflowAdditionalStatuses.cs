namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    ///     Дополнительные статусы по ролям
    /// </summary>
    public class WorkflowAdditionalStatuses
    {
        /// <summary>
        /// Public fields rather than properties; each instance pairs one role with one extra
        /// status.
        /// </summary>
        public int RoleId;
        public int StatusId;
    }
}
