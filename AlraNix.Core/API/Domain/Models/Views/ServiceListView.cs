/*
 * Paged service list: untyped service items plus a Paginator.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class ServiceListView
    {
        public List<object> Services { get; set; }
        public Paginator Paginator { get; set; }
    }
}
