/*
 * Holds optional values that MergeValues writes onto an ITaskViewModel.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class PushedTaskViewModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime? Deadline { get; set; }

        public string Warning { get; set; }

        /// <summary>
        /// Copies only values that are present: a null or empty Name, Description or Warning and a
        /// null Deadline leave the target unchanged. Warning is appended to model.Warnings rather
        /// than replacing it. A null model is dereferenced only when something is copied.
        /// </summary>
        public void MergeValues(ITaskViewModel model)
        {
            if (!string.IsNullOrEmpty(Name))
            {
                model.Name = Name;
            }
            if (!string.IsNullOrEmpty(Description))
            {
                model.Description = Description;
            }
            if (!string.IsNullOrEmpty(Warning))
            {
                model.Warnings.Add(Warning);
            }
            if (Deadline.HasValue)
            {
                model.Deadline = Deadline.Value;
            }
        }
    }
}
