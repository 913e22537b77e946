/*
 * Filters task expenses by executor group, with the groups chosen in a select control that
 * SelectFilterCondition handles. The value is a list of group ids. Filter expands these ids to the
 * groups' member user ids and keeps or drops expenses by UserId. GetGroupIds returns the selected
 * groups as a list of ids to include.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;


namespace AlraNix.Domain.Filters;

public class TaskExecutorGroupFilterCondition : SelectFilterCondition<Task>
{
    public TaskExecutorGroupFilterCondition(string column, string caption, IQueryable dictionary) : base(column, caption, dictionary)
    {
    }

    public TaskExecutorGroupFilterCondition(string column, string caption, IQueryable dictionary, string classes) : base(column, caption, dictionary, classes)
    {
    }

    public TaskExecutorGroupFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield) : base(column, caption, dictionary, valuefield, displayfield)
    {
    }

    public TaskExecutorGroupFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield, string classes) : base(column, caption, dictionary, valuefield, displayfield, classes)
    {
    }

    public TaskExecutorGroupFilterCondition(string column, string caption, IEnumerable<KeyValuePair<string, string>> dictionary, string classes) : base(column, caption, dictionary, classes)
    {
    }

    public TaskExecutorGroupFilterCondition(string column, string caption, IEnumerable<KeyValuePair<string, string>> dictionary) : base(column, caption, dictionary)
    {
    }

    public IQueryable<TaskExpense> Filter(IQueryable<TaskExpense> list, AlraNixDataContext dc)
    {
        var ids = RequestHelper.GetIdsFromString(_value);

        if (ids != null && ids.Length > 0)
        {
            // Member ids are loaded into an array first, in a separate query, and the expense
            // query then tests against that array; a user in two selected groups appears twice,
            // which Contains ignores.
            var executorIds = dc.ExecutorGroups.Where(e => ids.Contains(e.Id))
                .SelectMany(e => e.ExecutorGroupExecutors.Select(ex => ex.UserId)).ToArray();

            switch (_type)
            {
                // Operator 1 keeps expenses of group members and 2 drops them; any other operator,
                // or no ids, returns the query unchanged.
                case 1:
                    return list.Where(e => executorIds.Contains(e.UserId));
                case 2:
                    return list.Where(e => !executorIds.Contains(e.UserId));
            }
        }

        return list;
    }

    public async Task<List<int>> GetGroupIds(AlraNixDataContext dc)
    {
        var ids = RequestHelper.GetIdsFromString(_value).ToList();
        // Operator 2 is turned into its complement, the ids of all groups not selected, so callers
        // always get groups to include.
        if (_type == 2)
        {
            ids = await dc.ExecutorGroups.Where(s => !ids.Contains(s.Id)).Select(s => s.Id).ToListAsync();
        }

        return ids;
    }
}
