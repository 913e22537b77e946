/*
 * Condition pairing an object type with comma-separated ids held in Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.API.Domain.Models.Views
{
    public class ContidionModel
    {
        public string ObjectType { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Always rebuilt from Id: null or empty gives an empty list. Otherwise parts that are
        /// blank after trimming are dropped, but kept parts are not trimmed, so "4, 7,," gives "4"
        /// and " 7". The setter discards whatever is assigned.
        /// </summary>
        public List<string> Values
        {
            get
            {
                if (string.IsNullOrEmpty(Id))
                {
                    return new List<string>();
                }
                return Id.Split(',').Where(x => !string.IsNullOrEmpty(x.Trim())).ToList();
            }
            set
            {
                ;
            }
        }
    }
}
