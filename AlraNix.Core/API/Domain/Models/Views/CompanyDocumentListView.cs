/*
 * Paged company document list: untyped document items plus a Paginator.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class CompanyDocumentListView
    {
        public List<object> CompanyDocuments { get; set; }
        public Paginator Paginator { get; set; }
    }
}
