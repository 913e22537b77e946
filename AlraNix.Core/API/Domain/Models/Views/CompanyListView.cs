/*
 * Paged company list: untyped company items plus a Paginator.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class CompanyListView
    {
        public List<object> Companies { get; set; }
        public Paginator Paginator { get; set; }
    }
}
