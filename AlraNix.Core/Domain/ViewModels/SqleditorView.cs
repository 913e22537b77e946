/*
 * Carries a query with its validation flag, result DataTable and any Exception raised.
 */
using System;
using System.Data;

namespace AlraNix.Domain.ViewModels
{
    public class SqleditorView
    {
        public Exception Exception { get; set; }
        public bool Validation { get; set; }
        public DataTable DataTable { get; set; }
        public string Query { get; set; }
    }
}
