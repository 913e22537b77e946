/*
 * Flat row for a user's membership in a service: ids, archive and delete flags for both, an
 * optional role, display names, an executor flag, a type string and a row class.
 */
using System;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class ServiceUserDetails
    {
        public int Id { get; set; }

        public int ServiceId {get; set;}

        public bool ServiceIsArchive { get; set; }

        public int UserId {get; set;}

        /// <summary>
        /// Nullable, so a row may carry no role id.
        /// </summary>
        public int? RoleId { get; set; }

        public bool IsArchive { get; set; }

        public bool IsDeleted { get; set; }

        public string UserHashId { get; set; }

        public string UserName {get; set;}

        public string UserLogin { get; set; }

        public string CompanyName { get; set; }
        
        public string RoleName {get; set;}

        public string ServiceName { get; set; }

        public bool IsExecutor { get; set; }

        public string ServiceFullName { get; set; }

        public string Type { get; set; }

        public string RowClass { get; set; }
    }
}
