/*
 * Response shape for a paged asset list: untyped asset items plus a Paginator.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class AssetListView
    {
        public List<object> Assets { get; set; }
        public Paginator Paginator { get; set; }
    }
}
