using System;

namespace AlraNix.Domain.Enums
{
    /// <summary>Action, по которому определяем текущую операцию над записью</summary>
    public enum ChangeAction
    {
        /// <summary>Добавить</summary>
        Insert = 0,

        /// <summary>Обновить</summary>
        Update = 1,

        /// <summary>Удалить</summary>
        Delete = 2
    }
}
