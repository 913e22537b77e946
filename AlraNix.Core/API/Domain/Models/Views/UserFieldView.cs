/*
 * Describes one user field: its field type, whether it is required, a hint, and the selectable
 * values as a list of strings.
 */
using System.Collections.Generic;
using AlraNix.Domain.ViewModels;

namespace AlraNix.API.Domain.Models.Views
{
    public class UserFieldView
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int FieldTypeId { get; set; }

        public bool IsRequired { get; set; }

        public string Hint { get; set; }

        public List<string> FieldSelectValues { get; set; }
    }
}
