/*
 * Filters tasks by who takes part in them, using a numeric match mode and a list of user ids held
 * by the base class. Modes 7 and 8 test only whether any participants exist. Modes 3 and 4 use a
 * typed LINQ Contains over the ids. The other modes build a System.Linq.Dynamic.Core string that
 * counts matching participants and compares that count with the number of ids.
 */
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Web;

using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    public class TaskParticipantFilterCondition : UserRelationFilterCondition<Task, User>
    {
        /// <summary>
        /// Each overload passes its arguments unchanged to the matching base constructor. Only
        /// Filter differs from the base class.
        /// </summary>
        public TaskParticipantFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string classes)
            : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, classes) { }

        public TaskParticipantFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string classes, bool autoQuery)
            : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, classes, autoQuery) { }

        public TaskParticipantFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, bool autoQuery)
            : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, autoQuery) { }

        public TaskParticipantFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield)
            : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, valuefield, displayfield) { }

        public TaskParticipantFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<User> dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield, string classes)
            : base(childProperty, parentField, parentColumn, caption, dictionary, userid, acurl, selurl, valuefield, displayfield, classes) { }

        public override IQueryable<Task> Filter(IQueryable<Task> list)
        {
            // A mode below 1 means the filter is off.
            if (_type < 1) return list;

            if (_type == 7) return list.Where(s => s.TaskParticipants.Any());
            if (_type == 8) return list.Where(s => !s.TaskParticipants.Any());

            var cond = string.Empty;
            // The id list comes from the _value text. If it yields no ids, the query is returned
            // unchanged for every mode except 7 and 8, which are handled above.
            var ids = RequestHelper.GetIdsFromString(_value);
            if (ids != null && ids.Length > 0)
            {
                // Ids of zero or less are replaced by _userId, and duplicates are dropped. For
                // example, "0,5,5" with _userId 3 becomes [3, 5].
                ids = ids.Select(s => s > 0 ? s : _userId).Distinct().ToArray();
                var sbOr = new StringBuilder();

                switch (_type)
                {
                    case 1:
                        // The number of matching participants must equal the number of ids, and so
                        // must the total participant count. Repeated ids are removed above, so
                        // ids.Length is the number of distinct users.
                        cond = $"=={ids.Length} && {_childProperty}.Count() == {ids.Length}";
                        break;
                    // Mode 2 is the negation of mode 1: it keeps tasks with fewer matches than
                    // ids, or with more participants in total than ids.
                    case 2:
                        cond = $"<{ids.Length} || {_childProperty}.Count() > {ids.Length}";
                        break;
                    // Mode 3 keeps tasks with at least one listed participant, and mode 4 keeps
                    // tasks with none of them. Both return at once and skip the string query.
                    case 3:
                        return list.Where(s => s.TaskParticipants.Any(ss => ids.Contains(ss.UserId)));
                    case 4:
                        return list.Where(s => !s.TaskParticipants.Any(ss => ids.Contains(ss.UserId)));
                    // Mode 5 requires every listed user to be present, with other participants
                    // allowed. Mode 6 keeps tasks that are missing at least one of them.
                    case 5:
                        cond = $"=={ids.Length}";
                        break;
                    case 6:
                        cond = $"<{ids.Length}";
                        break;
                }
                // Builds an OR of equality tests on _parentField, one test per id.
                foreach (var i in ids)
                {
                    if (sbOr.Length > 0) sbOr.Append("||");
                    sbOr.Append(_parentField).Append("==").Append(i > 0 ? i : _userId);
                }
                // With ids [3, 5], mode 5 and a _parentField of UserId, the text becomes
                // "{childProperty}.Where(UserId==3||UserId==5).Count() ==2", which Dynamic LINQ
                // parses into the Where below.
                var query = $"{_childProperty}.Where({sbOr}).Count() {cond}";
                return list.Where(query);
            }
            return list;
        }
    }
}
