using System;

namespace AlraNix.Domain.Enums
{
    /// <summary> Типы ролей (системные ) </summary>
    [Flags]
    public enum RoleType
    {
        /// <summary> Роль Executor </summary>
        Executor = 1,
        /// <summary> Роль Client/Участник </summary>
        Client = 2,
        /// <summary> Роль участника задачи </summary>
        TaskRole = 3,
      
    }
}
