/*
 * Turns a list of column names and a search string into one OR-combined task filter. One variant
 * splits the string into words, and the other searches for the whole phrase. Column names are
 * matched case-insensitively and unknown names are skipped. If no column matches, the returned
 * criteria stays null.
 */
using AlraNix.Domain.Models;
using AlraNix.Specifications;

using System;
using System.Linq;

using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Specifications
{
    public static class TaskSpecifications
    {
        public static ISpecification<Task> FullTextParentSearch(string[] columns, string search)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return new Specification<Task>(t => true);
            }

            // The words are lowercased and each is searched on its own, so "a b" matches a column
            // containing "a" or "b".
            var items = search.ToLower().Trim().Split(' ').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();


            ISpecification<Task> criteria = null;
            // Every column is paired with every word, so columns Name and Comments with search
            // "foo bar" add four conditions joined by Or. Each lambda captures its own word
            // because a foreach variable is fresh on every iteration.
            foreach (var column in columns)
            foreach (var searchCondition in items)
            {
                switch (column.ToUpper())
                {
                    case "NAME":
                        criteria = criteria.Or(new Specification<Task>(t => t.Name.ToLower().Contains(searchCondition)));
                        break;
                    case "DESCRIPTION":
                        criteria = criteria.Or(new Specification<Task>(t => t.Description.ToLower().Contains(searchCondition)));
                        break;
                    case "COMMENTS":
                        criteria = criteria.Or(new Specification<Task>(t => t.Comment.ToLower().Contains(searchCondition)));
                        break;
                    case "ADDITIONALFIELDS":
                        // A task matches when any of its field values is non-null and contains the
                        // word.
                        criteria = criteria.Or(
                            new Specification<Task>(t => t.TaskFieldValues.Any(s => s.Value != null && s.Value.ToLower().Contains(searchCondition))));
                        break;
                }
            }

            return criteria;
        }

        public static ISpecification<Task> SearchParent(string[] columns, string search)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return new Specification<Task>(t => true);
            }

            ISpecification<Task> criteria = null;
            // The whole lowercased phrase is used as one term, so "foo bar" only matches text that
            // holds it with the space.
            search = search.ToLower();
            foreach (var column in columns)
            {
                switch (column.ToUpper())
                {
                    case "NAME":
                        criteria = criteria.Or(new Specification<Task>(t => t.Name.ToLower().Contains(search)));
                        break;
                    case "DESCRIPTION":
                        criteria = criteria.Or(new Specification<Task>(t => t.Description.ToLower().Contains(search)));
                        break;
                    case "COMMENTS":
                        // Besides the task's own comment, this also searches the comments of the
                        // task's lifetimes.
                        criteria = criteria.Or(new Specification<Task>(t => t.Comment.ToLower().Contains(search) || t.TaskLifetimes.Any(tlt => tlt.Comments.Contains(search))));
                        break;
                    case "ADDITIONALFIELDS":
                        // Converts the whole DataMapped value to text and searches that, instead
                        // of the TaskFieldValues rows that FullTextParentSearch uses.
                        criteria = criteria.Or(new Specification<Task>(
                            t => Convert.ToString(t.DataMapped).ToLower().Contains(search)));
                        break;
                }
            }

            return criteria;
        }
    }
}
