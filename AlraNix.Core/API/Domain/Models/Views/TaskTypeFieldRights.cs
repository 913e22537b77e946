using System;

namespace AlraNix.API.Domain.Models.Views
{
    /// <summary>Bits of TaskTypeFieldView.Rights: the role may only view, may edit, may fill in on creation.</summary>
    [Flags]
    public enum TaskTypeFieldRights
    {
        View = 1,
        Edit = 2,
        Input = 4
    }
}
