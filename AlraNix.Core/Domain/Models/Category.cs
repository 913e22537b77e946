using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Категория заявок (дерево; Path вида "1|5|9|" ведёт база)
    /// </summary>
    [Table("Category")]
    public class Category : LocalizedEntityBase, INamedEntity, ICategory
    {
        [Key]
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }

        public DateTime Created { get; set; } = DateTime.Now;
        public int? CreatorId { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }

        /// <summary>
        /// Depth in the tree, 0 for a root category.
        /// </summary>
        [NotMapped]
        public int Level => Math.Max((Path ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length - 1, 0);

        /// <summary>
        /// The category and its ancestors from the root: id and name.
        /// </summary>
        [NotMapped]
        public Dictionary<int, string> BreadCrumbList
        {
            get
            {
                var list = new List<Category>();
                for (var c = this; c != null && list.Count < 100; c = c.Parent)
                    list.Insert(0, c);
                return list.ToDictionary(c => c.Id, c => c.NameXml.GetCurrentLanguageText());
            }
        }

        /// <summary>
        /// Names from the root category down to this one.
        /// </summary>
        [NotMapped]
        public string FullName => string.Join(" / ", BreadCrumbList.Values);

        [ForeignKey("ParentId")]
        [InverseProperty("Categories")]
        public virtual Category Parent { get; set; }

        [InverseProperty("Parent")]
        public virtual ICollection<Category> Categories { get; set; } = new HashSet<Category>();

        [InverseProperty("Category")]
        public virtual ICollection<TaskCategory> TaskCategories { get; set; } = new HashSet<TaskCategory>();

        [InverseProperty("Category")]
        public virtual ICollection<ServiceCategory> ServiceCategories { get; set; } = new HashSet<ServiceCategory>();

        [ForeignKey("CategoryId")]
        public virtual ICollection<ServiceExecutorRule> ServiceExecutorRules { get; set; } = new HashSet<ServiceExecutorRule>();
    }
}
