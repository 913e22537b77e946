/*
 * Holds plain data shapes for search queries and results, plus a small type that turns a pair of
 * strings into an integer id and order.
 */
using System;
using System.Linq;

namespace AlraNix.Domain.Helpers
{
    public class SearchQueryModel
    {
        public int PriorityId { get; set; }
        public IQueryable<NewSearchResult> Query { get; set; }
        public string ResourceName { get; set; }
    }

    public class NewSearchResult
    {
        public object Id { get; set; }
        public string Name { get; set; }
        public int? Type { get; set; }
    }

    public class SearchTaskTempModel
    {
        public string Type { get; set; }
        public object Id { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public int? Order { get; set; }
    }

    public class CategoryValueDetail
    {
        int _id;
        int _groupId;
        /// <summary>
        /// Expects at least two elements; a shorter array throws. Text that fails to parse gives 0,
        /// so {"12", "x"} yields Id 12 and Order 0.
        /// </summary>
        public CategoryValueDetail(string[] values)
        {
            _id = 0;
            int.TryParse(values[0], out _id);

            _groupId = 0;
            if (values[1] != null)
            {
                int.TryParse(values[1], out _groupId);
            }
        }

        public int Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Exposes the second parsed value, so Order is 0 when values[1] is null or not numeric.
        /// </summary>
        public int Order
        {
            get { return _groupId; }
        }
    }
}
