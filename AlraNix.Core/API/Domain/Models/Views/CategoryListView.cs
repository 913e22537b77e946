/*
 * Paged category list: untyped category items plus a Paginator.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class CategoryListView
    {
        public List<object> Categories { get; set; }
        public Paginator Paginator { get; set; }
    }
}
