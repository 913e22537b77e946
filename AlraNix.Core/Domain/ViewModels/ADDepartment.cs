/*
 * Describes one department as a node of a recursive tree: each node lists its child departments
 * and its employees, and carries archive, exclusion and group-type values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AlraNix.Domain.ViewModels
{
    public class ADDepartment
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }
        /// <summary>
        /// Neither list is created here, so each stays null until assigned.
        /// </summary>
        public List<ADDepartment> Children { get; set; }
        public IEnumerable<ADDepartmentUser> Employees { get; set; }
        public bool? IsArchive { get; set; }
        public bool ForExclude { get; set; }
        public int? GroupType { get; set; }
    }
}
