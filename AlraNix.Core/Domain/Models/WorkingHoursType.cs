/*
 * Marks a working-hours entry as a period (1) or a day exception (2); 0 matches neither.
 */
using System.ComponentModel.DataAnnotations;

namespace AlraNix.Domain.Models
{
    public enum WorkingHoursType
    {
        Period = 1,
        DayException = 2
    }
}
