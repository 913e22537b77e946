/*
 * Filters tasks, and separately task expenses, by the users who execute them, using an operator
 * and a comma-separated user id list held in the base class. Non-positive ids stand for _userId,
 * so "0" means that user. Operators 7 and 8 test only whether a task has executors at all, and 3
 * and 4 are plain LINQ. Operators 1, 2, 5 and 6 count matches through a System.Linq.Dynamic.Core
 * string predicate over _childProperty and _parentField. GetUserIds returns the selection as a
 * list of user ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Filters;

public class TaskExecutorFilterCondition : UserRelationFilterCondition<Task, User>
{
    public TaskExecutorFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string classes) : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, classes, false)
    {
    }

    public TaskExecutorFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, bool autoQuery) : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, autoQuery)
    {
    }

    public TaskExecutorFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield) : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, valuefield, displayfield)
    {
    }

    public TaskExecutorFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield, string classes) : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, valuefield, displayfield, classes, false)
    {
    }

    public override IQueryable<Task> Filter(IQueryable<Task> list)
    {
        if (_type < 1)
        {
            return list;
        }

        if (_type == 7)
        {
            return list.Where(s => s.TaskExecutors.Any());
        }
        if (_type == 8)
        {
            return list.Where(s => !s.TaskExecutors.Any());
        }

        var result = string.Empty;
        // Mapping to _userId before Distinct keeps the counts right: "0,7" with _userId 7 becomes
        // a single id, so the match count compared is 1, not 2.
        var ids = RequestHelper.GetIdsFromString(_value)?.Select(s => s > 0 ? s : _userId).Distinct().ToArray();
        if (ids == null || ids.Length == 0)
        {
            return list;
        }
        switch (_type)
        {
            case 1:
                // Operator 1 means exactly these executors: for ids 3 and 5 the predicate becomes
                // {_childProperty}.Where({_parentField}==3||{_parentField}==5).Count() ==2 &&
                // {_childProperty}.Count() == 2.
                result = $"=={ids.Length} && {_childProperty}.Count() == {ids.Length}";
                break;
            case 2:
                // Operator 2 is the negation of 1: some listed user is missing, or there are other
                // executors as well.
                result = $"<{ids.Length} || {_childProperty}.Count() > {ids.Length}";
                break;
            case 3:
                return list.Where(s => s.TaskExecutors.Any(ss => ids.Contains(ss.UserId)));
            case 4:
                return list.Where(s => !s.TaskExecutors.Any(ss => ids.Contains(ss.UserId)));
            case 5:
                // Operator 5 needs every listed user among the executors, with others allowed;
                // operator 6 is its negation.
                result = $"=={ids.Length}";
                break;
            case 6:
                result = $"<{ids.Length}";
                break;
        }

        var idConditions = new StringBuilder();
        foreach (var id in ids)
        {
            if (idConditions.Length > 0)
            {
                idConditions.Append("||");
            }
            // Builds the OR chain of id comparisons against _parentField that goes inside the
            // Where of the final predicate.
            idConditions.Append(_parentField).Append("==").Append(id > 0 ? id : _userId);
        }

        var predicate = $"{_childProperty}.Where({idConditions}).Count() {result}";

        return list.Where(predicate);
    }

    /// <summary>
    /// An expense has a single user, so the operators collapse to include (1, 3, 5) or exclude (2,
    /// 4, 6) by the expense UserId; operators 7 and 8, or an empty list, leave the query unchanged.
    /// </summary>
    public IQueryable<TaskExpense> Filter(IQueryable<TaskExpense> list)
    {
        var ids = RequestHelper.GetIdsFromString(_value);

        if (ids != null && ids.Length > 0)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                // Ids are replaced in place here without Distinct, which Contains does not need.
                if (ids[i] <= 0)
                {
                    ids[i] = this._userId;
                }
            }
                
            switch (_type)
            {
                case 1:
                case 3:
                case 5:
                    return list.Where(e => ids.Contains(e.UserId));
                case 2:
                case 4:
                case 6:
                    return list.Where(e => !ids.Contains(e.UserId));
            }
        }

        return list;
    }

    /// <summary>
    /// Returns the selected user ids with non-positive ones mapped to _userId. For operator 6 it
    /// instead returns every distinct executor user id in the data context that is not in the list.
    /// For any other operator the mapped list is returned as is.
    /// </summary>
    public async Task<List<int>> GetUserIds(AlraNixDataContext dc, IAlraNixIdentity identity)
    {
        var ids = RequestHelper.GetIdsFromString(_value).ToList();
        if (ids != null && ids.Count > 0)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] <= 0)
                {
                    ids[i] = this._userId;
                }
            }

            if (_type == 6)
            {
                return await dc.TaskExecutors.Where(e => !ids.Contains(e.UserId)).Select(s => s.UserId).Distinct().ToListAsync();
            }
        }

        return ids;
    }
}
