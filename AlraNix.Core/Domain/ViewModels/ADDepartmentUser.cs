/*
 * Flat record of one user's directory attributes: identity, login, contact details, position,
 * manager guid, photo and extra field values.
 */
using System;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class ADDepartmentUser
    {        
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string LDAPPath { get; set; }

        public string Login { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string MobilePhone { get; set; }

        public string Position { get; set; }

        public string Description { get; set; }

        public string DepartmentAttachmentType { get; set; }

        public bool Disabled { get; set; }

        public Guid? ManagerGuid { get; set; }

        /// <summary>
        /// Keys are integer field ids. The dictionary is not created here, so it is null until
        /// assigned, as are Photo and the strings.
        /// </summary>
        public Dictionary<int, string> AdditionalUserFieldValues { get; set; }

        public byte[] Photo { get; set; }

        public string OtherPhone { get; set; }
    }
}
