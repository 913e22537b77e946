/*
 * Bundles a TableState, a saved-state model, a filter, an extra filter template string and a
 * notification-editing flag; it holds no logic.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class RightFilterViewModel
    {
        public TableState TableState { get; set; }

        public SavedStateViewModel SavedStateModel { get; set; }
        
        public IFilter Filter { get; set; }
        
        public string AdditionalFilterTemplate { get; set; }

        public bool CanEditNotifications { get; set; }
    }
}
