/*
 * Extends the three-id holder with one optional date and adds no logic.
 */
using System;

namespace AlraNix.Domain
{
    public class IdIdDate : IdId
    {
        public DateTime? Date_1 { get; set; }
    }
}
