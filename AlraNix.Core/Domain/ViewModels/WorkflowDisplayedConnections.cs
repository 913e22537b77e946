using System.Linq;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Filter choices for which transitions the workflow diagram draws.
    /// </summary>
    public class WorkflowDisplayedConnections
    {
        /// <summary>
        /// Отображать авто переходы
        /// </summary>
        public bool ShowAuto;

        /// <summary>
        /// Отображать переходы согласований
        /// </summary>
        public bool ShowConcurrence;

        /// <summary>
        /// Отображать переходы, доступные роли FromRole
        /// </summary>
        public bool ShowFRoles;

        /// <summary>
        /// Отображать переходы, доступные пользователям
        /// </summary>
        public bool ShowUsers;

        public bool ShowAllConnections;

        public int[] ShowRoles;

        public WorkflowDisplayedConnections()
        {
            ShowAllConnections = false;
            ShowUsers = false;
            ShowFRoles = false;
            ShowAuto = false;
            ShowConcurrence = false;
            // An empty array, not null, so HasAnySelectors can call Count on it without a null
            // check.
            ShowRoles = new int[0];
        }

        /// <summary>
        /// Returns true when at least one filter is set; with every flag false and no roles chosen,
        /// it returns false.
        /// </summary>
        public bool HasAnySelectors()
        {
            return ShowAllConnections ||
                ShowRoles.Count() > 0 ||
                ShowUsers ||
                ShowAuto ||
                ShowFRoles ||
                ShowConcurrence;
        }
    }
}
