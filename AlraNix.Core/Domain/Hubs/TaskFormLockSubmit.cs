using System;

namespace AlraNix.Domain.Hubs
{
        /// <summary>
        /// Информация о пользователе, который редактирует наряд(задание).
        /// </summary>
        public class TaskFormUserInfo
        {
            /// <summary>
            /// Id подключения.
            /// </summary>
            public string ConnectionId { get; set; }

            /// <summary>
            /// Id пользователя.
            /// </summary>
            public int UserId { get; set; }

            /// <summary>
            /// Имя пользователя.
            /// </summary>
            public string userName { get; set; }
        }

        /// <summary>
        /// Инфорамция о блокировке отправки из формы наряда. 
        /// </summary>
        public class TaskFormLockSubmit
        {
            /// <summary>
            /// Id наряда(задания).
            /// </summary>
            public int TaskId { get; set; }

            /// <summary>
            /// Id пользователя.
            /// </summary>
            public int UserId { get; set; }

            /// <summary>
            /// Имя пользователя.
            /// </summary>
            public string UserName { get; set; }

            /// <summary>
            /// Дата блокировки.
            /// </summary>
            public DateTime SubmitDate { get; set; }
        }
    
}
