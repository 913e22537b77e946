/*
 * Carries the driver form's car and payer choices, reservation times, field ids and the user's
 * phone to the view.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AlraNix.Mvc.Models
{
    public class DriverViewModel
    {
        public string Payer { get; set; }

        public string Car { get; set; }

        public NameValueCollection Cars { get; set; }

        public NameValueCollection Payers { get; set; }

        /// <summary>
        /// Lowercased Fields names mapped to their ids.
        /// </summary>
        public IDictionary<string, int> Fields { get; set; }

        public string TimeReserve { get; set; }

        public string TimeReserveDefValue { get; set; }

        public string Telnum { get; set; }

    }
}
