/*
 * Search hint result: Hint items plus an ObjectsNotFound string.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class SearchHintModel
    {
        /// <summary>
        /// Starts Hints as an empty list so results can be added without a null check.
        /// </summary>
        public SearchHintModel()
        {
            Hints = new List<Hint>();
        }

        public List<Hint> Hints { get; set; }
        public string ObjectsNotFound { get; set; }
    }

    public class Hint
    {
        public string Id { get; set; }
        public string ObjectType { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
    }

}
