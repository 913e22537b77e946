namespace AlraNix.Mvc.Enums
{
    /// <summary>Role.TypeId values; the same numbers as AlraNix.Domain.Enums.RoleType, plus the substitute role.</summary>
    public enum RoleTypeEnum { Executor = 1, Client = 2, TaskRole = 3, Substitute = 4 }
}
