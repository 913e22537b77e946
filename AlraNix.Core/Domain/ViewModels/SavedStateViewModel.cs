/*
 * Groups a TableState, its saved states and an optional company type id.
 */
using System.Collections.Generic;
using AlraNix.Common.Table;

namespace AlraNix.Domain.ViewModels;

public class SavedStateViewModel
{
    public SavedStateViewModel()
    {
        // Empty array, so enumeration needs no null check.
        SavedStates = new SavedState[0];
    }

    public TableState TableState { get; set; }

    public IEnumerable<SavedState> SavedStates { get; set; }

    public int? CompanyTypeId { get; set; }
}
