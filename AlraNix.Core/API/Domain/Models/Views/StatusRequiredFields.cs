/*
 * Required fields for a status: an optional status id and a list of field ids, each flagged as a
 * main field or not.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class StatusRequiredFields
    {
        public int? StatusId { get; set; }
        public List<HelpRequiredField> Fields { get; set; }
    }

    public class HelpRequiredField
    {
        public int FieldId { get; set; }
        public bool IsMainField { get; set; }
    }
}
