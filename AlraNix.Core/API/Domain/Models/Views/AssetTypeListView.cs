/*
 * Paged asset type list: untyped items together with a Paginator.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class AssetTypeListView
    {
        public List<object> AssetTypes { get; set; }
        public Paginator Paginator { get; set; }
    }
}
