using System.Collections.Generic;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain
{
    /// <summary>
    /// Интерфейс моделей, используемых для недопущения отправки ответов
    /// </summary>
    public interface ITaskLifetimeViewModel
    {
        /// <summary> Идентификатор роли </summary>
        int RoleTypeId { get; set; }
        
        /// <summary> Правила жизни задачи для роли </summary>
        List<TaskLifetimeView> TaskLifetimes { get; set; }
        
        /// <summary> Идентификатор временной зоны текущего пользователя </summary>
        string TimeZoneId { get; set; }

        /// <summary> Флаг, указывающий, можно ли редактировать комментарий </summary>
        bool CanEditLastComment { get; set; }

        /// <summary>  Таймаут, после которого нельзя менять комментарий в минутах. 0 - нельзя, 1 - всегда, при большем значении - длительность таймаута в минутах </summary>
        int? CommentEditTimeout { get; set; }

        /// <summary> Ссылка на жизнь заявки</summary>
        int? LinkLifeTimeId { get; set; }
    }
}
