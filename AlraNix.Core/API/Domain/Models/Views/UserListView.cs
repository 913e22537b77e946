/*
 * One page of users as untyped objects, plus the Paginator that describes the page.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class UserListView
    {
        public List<object> Users { get; set; }

        public Paginator Paginator { get; set; }
    }
}
