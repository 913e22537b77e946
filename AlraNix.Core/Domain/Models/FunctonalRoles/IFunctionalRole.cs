using AlraNix.Domain.Models;
using AlraNix.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlraNix.Domain.Models.FunctonalRoles
{
    /// <summary>
    /// A role that users hold relative to a task, exposed three ways: as ids, as a membership check
    /// and as a query.
    /// </summary>
    public interface IFunctionalRole
    {
        string Name
        {
            get;
        }
        string RoleDescription
        {
            get;
        }

        /// <summary>
        /// Возвращает пользователей, находящихся в указанной роли по отношению к заявке
        /// </summary>
        /// <param name="dc">DC</param>
        /// <param name="task">заявка</param>
        /// <param name="creator">создатель заявки (для выбора подразделения для роли Creator):</param>
        /// <returns>пользователи</returns>
        List<int> UsersInRole(AlraNixDataContext dc, Task task, User creator);

        /// <summary>
        /// Есть ли пользователь в указанной роли по отношению к заявке
        /// </summary>
        /// <param name="dc">DC</param>
        /// <param name="userId">Пользователь</param>
        /// <param name="task">заявка</param>
        /// <param name="creator">создатель заявки (для выбора подразделения для роли Creator):</param>
        /// <returns>пользователи</returns>
        bool IsUserInRole(AlraNixDataContext dc, int userId, Task task, User creator, bool checkInServiceUser = true);

        /// <summary>
        /// Возвращает пользователей, находящихся в указанной роли по отношению к заявке
        /// </summary>
        /// <param name="dc">DC</param>
        /// <param name="task">заявка</param>
        /// <param name="creator">создатель заявки (для выбора подразделения для роли Creator):</param>
        /// <returns>пользователи</returns>
        IQueryable<User> UsersInRoleQuery(AlraNixDataContext dc, Task task, User creator);

    }
}
