/*
 * Holds the data for a coordination dialog for one status: the candidate coordinators, the user
 * ids picked for each role key, and flags for editing and ordering.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class AssignCoordinationDialogViewModel
    {
        public AssignCoordinationDialogViewModel()
        {
            // RoleUsers starts as an empty dictionary, so it is never null here.
            // PossibleCoordinators gets no default.
            RoleUsers = new Dictionary<string, int[]>();
        }

        public string StatusName { get; set; }
        public int StatusId { get; set; }
        public IEnumerable<UserView> PossibleCoordinators { get; set; }
        public IDictionary<string, int[]> RoleUsers { get; set; }
        public int ConcurrenceType { get; set; }
        public bool CanEditCoordinators { get; set; }
        public bool IsConcurrenceOrderRequired { get; set; }
    }
}
