/*
 * Shapes for listing escalation-rule members: each member carries a name, type, permission name,
 * id and executor flag, and groups bundle members with a display name, image and add-permission
 * action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common.Enums;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// One member that can be placed in an escalation rule. IsExecutor marks members who act as
    /// executors.
    /// </summary>
    public class ServiceEscalationRuleMember
    {
        public string MemberName { get; set; }
        public Type MemberType { get; set; }
        public string PermissionName { get; set; }
        public int Id { get; set; }
        public bool IsExecutor { get; set; }
    }

    /// <summary>
    /// A named set of members, shown with an image and paired with the action used to add a
    /// permission.
    /// </summary>
    public class ServiceEscalationRuleMemberGroup
    {
        public IEnumerable<ServiceEscalationRuleMember> Members { get; set; }
        public string Name { get; set; }
        public string ImagePath { get; set; }
        public string AddPermissionAction { get; set; }
    }
}
