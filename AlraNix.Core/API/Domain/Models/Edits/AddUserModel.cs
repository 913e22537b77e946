/*
 * Request body that adds users to one service; each entry pairs a user id with an optional role
 * id.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Edits
{
    public class AddUserModel
    {
        public int ServiceId { get; set; }

        public List<UserRole> AddUsers { get; set; }
    }

    public class UserRole
    {
        public int UserId { get; set; }

        public int? RoleId { get; set; }
    }
}
