namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Id and name node of the services tree.
    /// </summary>
    public class IdNameParentId : IdName
    {
        /// <summary>
        /// необходимо для дерева сервисов
        /// </summary>
        public int? ParentId { get; set; }

        /// <summary>
        /// необходимо для дерева сервисов
        /// </summary>
        public string Path { get; set; }
    }
}
