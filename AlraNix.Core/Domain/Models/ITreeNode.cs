/*
 * Declares a node of a named tree: Children holds the nodes below it, so a whole hierarchy can be
 * walked down from any node.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.Models
{
    public interface ITreeNode
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Has only a getter, so callers cannot set it through this interface.
        /// </summary>
        public string Breadcrumbs
        {
            get;
        }

        public IEnumerable<ITreeNode> Children { get; set; }
        public bool IsUserAdmin { get; }
        public int? SortOrder { get; set; }
    }
}
