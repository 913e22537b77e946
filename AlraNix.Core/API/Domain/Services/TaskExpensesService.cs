/*
 * Handles reading, listing, adding, changing and deleting time entries (expenses) on a task, using
 * an Entity Framework context that the caller passes into each method. Every method finds the
 * caller's role on the task's service, and then the field permission for the Expenses main field
 * of that task type, before it reads or writes anything. Create, Update and DeleteExpense each
 * save the entry first and then recompute the task's Hours and Price totals in a second save.
 * Create and Update end by calling Get, so their results pass Get's view checks as well.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using AlraNix.Security;
using AlraNix.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using System.Linq.Expressions;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Edits;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.API.Domain.Services
{
    public class TaskExpensesService : BaseService, ITaskExpensesService
    {
        /// <summary>
        /// Returns null when no expense has this id, and throws when the caller has no active role
        /// on the task's service. A missing Expenses permission row lets the caller see the entry.
        /// A row whose CanEdit is null blocks viewing, while false or true allows it.
        /// </summary>
        public ExpenseView Get(AlraNixDataContext dc, IAlraNixPrincipal principal, int id)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var expense = dc.TaskExpenses
                .Include(s => s.User)
                .FirstOrDefault(x => x.Id == id);
            if (expense == null)
            {
                return null;
            }

            // FirstOrDefault on the projected RoleId gives 0 when no active, non-archived service
            // user row exists, so 0 stands for "not assigned" in the check below.
            var serviceUserRoleId = dc.ServiceUserSimplyViews.Where(x => x.ServiceId == expense.Task.ServiceId && x.UserId == identity.Id && !x.IsArchive && !x.IsDeleted).Select(x => x.RoleId).FirstOrDefault();
            if (serviceUserRoleId == 0)
            {
                throw new ArgumentException("Вы не назначены на сервис");
            }

            var perm = dc.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUserRoleId && x.TaskTypeMainField.TaskTypeId == expense.Task.TypeId && x.TaskTypeMainField.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Expenses);
            if (perm != null && perm.CanEdit == null)
            {
                throw new Exception("У вас нет прав просматривать трудозатраты.");
            }

            // Rate is only copied into the view for roles that hold the "viewrate" permission.
            // Otherwise it keeps the ExpenseView default.
            bool canViewRate = dc.RolePermissions.Any(x => x.RoleId == serviceUserRoleId && x.Permission.Alias == "viewrate");

            var expenseView = new ExpenseView()
            {
                Id = expense.Id,
                UserId = expense.UserId,
                UserName = expense.User.Name,
                Date = expense.Date,
                Comments = expense.Comments ?? "",
                Minutes = expense.Minutes,
                EditorId = expense.EditorId,
                EditorName = dc.Users.Where(s => s.Id == expense.EditorId).Select(s => s.Name).FirstOrDefault(),
                TaskId = expense.TaskId            };            
            if (canViewRate) expenseView.Rate = expense.Rate;
            return expenseView;
        }

        /// <summary>
        /// Builds a page of dynamic objects holding only the requested fields, plus a Paginator
        /// that describes the page. Role and permission checks match Get, except that the task
        /// itself must exist.
        /// </summary>
        public ExpensesListView GetAllForTask(AlraNixDataContext dc, IAlraNixPrincipal principal, int taskid, string fields = null, int pagesize = 25, int page = 1)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            var task = dc.Tasks.FirstOrDefault(x => x.Id == taskid);
            if (task == null) throw new ArgumentException("Заявка не найдена");
            var serviceUserRoleId = dc.ServiceUserSimplyViews.Where(x => x.ServiceId == task.ServiceId && x.UserId == identity.Id && !x.IsArchive && !x.IsDeleted).Select(x => x.RoleId).FirstOrDefault();
            if (serviceUserRoleId == 0)
            {
                throw new ArgumentException("Вы не назначены на сервис");
            }
            var perm = dc.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUserRoleId && x.TaskTypeMainField.TaskTypeId == task.TypeId && x.TaskTypeMainField.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Expenses);
            if (perm != null && perm.CanEdit == null)
            {
                throw new Exception("У вас нет прав просматривать трудозатраты.");
            }

            // Every expense of the task is loaded into memory with ToList before paging, so the
            // total count and Skip/Take below run on the list, not in the database.
            IQueryable<TaskExpense> expressionTree = dc.TaskExpenses.Where(x => x.TaskId == taskid);
            var expenses = expressionTree
                .Select(x => new ExpenseView
                {
                    Id = x.Id,
                    UserId = x.UserId,
                    Date = x.Date,
                    Minutes = x.Minutes,
                    Rate = (decimal?)x.Rate,
                    Comments = x.Comments,
                    UserName = x.User.Name,
                    EditorId = x.EditorId,
                    EditorName = dc.Users.Where(s => s.Id == x.EditorId).Select(s => s.Name).FirstOrDefault(),
                    TaskId = x.TaskId
                })
                .ToList();
            // Spaces are stripped and names split on commas, so "UserName, Minutes" gives
            // ["UserName","Minutes"]. Matching is case-sensitive through Contains. With no fields
            // given, every ExpenseView property name counts as requested.
            List<string> filtredFields = fields != null ? fields.Replace(" ", "").Split(',').ToList() : typeof(ExpenseView).GetProperties().Select(x => x.Name).ToList();
            var showUserName = filtredFields.Contains("UserName");
            var showUserId = filtredFields.Contains("UserId");
            var showEditorId = filtredFields.Contains("EditorId");
            var showEditorName = filtredFields.Contains("EditorName");
            var showMinutes = filtredFields.Contains("Minutes");
            var showDate = filtredFields.Contains("Date");
            // Rate is shown here to roles with either "viewrate" or "editrate", which is wider
            // than Get, where only "viewrate" counts.
            var showRate = filtredFields.Contains("Rate") && dc.RolePermissions.Any(x => x.RoleId == serviceUserRoleId && (x.Permission.Alias == "viewrate" || x.Permission.Alias == "editrate"));
            var showComments = filtredFields.Contains("Comments");
            var showTaskId = filtredFields.Contains("TaskId");
            // Paginate comes from the base service and is given the list's total count. Its Page
            // and PageSize are read back for slicing. If it keeps page 3 and size 25, the slice
            // skips 50 entries and takes 25.
            Paginate(expenses.Count(), pagesize, page);
            var expenses_page = expenses.Skip((Page - 1) * PageSize).Take(PageSize).ToList();
            List<dynamic> expensesList = new List<dynamic>();
            foreach (ExpenseView element in expenses_page)
            {
                // Id is always present, and each other member is only added when its field was
                // requested, so absent fields are missing from the serialized object rather than
                // null.
                dynamic iter = new ExpandoObject();
                iter.Id = element.Id;
                if (showUserName) iter.UserName = element.UserName;
                if (showUserId) iter.UserId = element.UserId;
                if (showDate) iter.Date = element.Date;
                if (showMinutes) iter.Minutes = element.Minutes;
                if (showRate) iter.Rate = element.Rate;
                // The Comments value appears under the member name Comment, even though the field
                // has to be requested as "Comments".
                if (showComments) iter.Comment = element.Comments;
                if (showTaskId) iter.TaskId = element.TaskId;
                if (showEditorId) iter.EditorId = element.EditorId;
                if (showEditorName) iter.EditorName = element.EditorName;
                expensesList.Add(iter);
                CountOnPage++;
            }
            Paginator paginatorView = new Paginator()
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };
            ExpensesListView result = new ExpensesListView()
            {
                Expenses = expensesList,
                Paginator = paginatorView
            };
            return result;
        }

        /// <summary>
        /// Adds an entry to a task, either for the caller or, with "editothersexpenses", for
        /// another user who is an executor. It then recomputes the task totals and returns the
        /// entry as Get shows it.
        /// </summary>
        public ExpenseView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, CreateExpense expenseCreate)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            Task task = dc.Tasks.FirstOrDefault(x => x.Id == expenseCreate.TaskId);
            if (task == null)
            {
                throw new ArgumentException("Вы пытаетесь добавить трудозатраты к несуществующей заявке с Id = " + expenseCreate.TaskId);
            }

            // A missing UserId means the caller logs the time for themself.
            int userId = expenseCreate.UserId == null ? identity.Id : (int)expenseCreate.UserId;
            int[] executorIds = task.TaskExecutors.Select(x => x.UserId).ToArray();
            int[] groupExecutorIds = dc.ExecutorGroupExecutors.Where(ege => ege.ExecutorGroupId == task.ExecutorGroupId).Select(ege => ege.UserId).ToArray();
            // The target user passes if they are a direct task executor or a member of the task's
            // executor group. Otherwise they need any service user record on the task's service
            // whose role type is Executor.
            var allExecutorIds = executorIds.Union(groupExecutorIds);
            if(allExecutorIds.Contains(userId) == false)
            {
                var executor = dc.ServiceUserSimplyViews.Where(p => p.ServiceId == task.ServiceId && p.UserId == userId && p.Role.TypeId == (int)AlraNix.Domain.Enums.RoleType.Executor).FirstOrDefault();
                if (executor == null)
                {
                    throw new Exception("Вы пытаетесь списать трудозатраты для пользователя, который не может быть исполнителем на заявке.");
                }
            }

            var serviceUser = dc.ServiceUserSimplyViews.FirstOrDefault(x => x.ServiceId == task.ServiceId && x.UserId == identity.Id && !x.IsArchive && !x.IsDeleted);
            if (serviceUser == null)
            {
                throw new ArgumentException("Вы не назначены на сервис");
            }

            var perm = dc.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUser.RoleId && x.TaskTypeMainField.TaskTypeId == task.TypeId && x.TaskTypeMainField.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Expenses);
            // Unlike viewing, adding needs an existing permission row with CanEdit exactly true.
            // Both a missing row and a null value reject the call.
            if (perm == null || perm.CanEdit != true) throw new Exception("У вас нет прав добавлять трудозатраты.");


            // The result maps each alias the role holds to true, so ContainsKey is the permission
            // test. ToDictionary needs each alias to appear at most once for the role.
            var rolePermissions = dc.RolePermissions
                .Where(x => x.RoleId == serviceUser.RoleId && (x.Permission.Alias == "editothersexpenses" || x.Permission.Alias == "editrate"))
                .ToDictionary(x => x.Permission.Alias, x => true);
            // Logging time for someone else needs "editothersexpenses", even when the executor
            // check above has passed.
            if (userId != identity.Id && rolePermissions.ContainsKey("editothersexpenses") == false)
            {
                throw new Exception("Вы не можете списывать трудозатраты за других");
            }

            var expense = new TaskExpense
            {
                Date = expenseCreate.Date == null ? DateTime.Now.Date : ((DateTime)expenseCreate.Date).Date,
                UserId = userId,
                EditorId = identity.Id,
                Minutes = expenseCreate.Minutes,
                TaskId = expenseCreate.TaskId,
                IsFromApi = true,
                Created = DateTime.Now,
                CreatorId = identity.Id,
                Changed = DateTime.Now                
            };

            // An explicit rate is only honoured with "editrate". Without it, a rate sent in the
            // request is dropped, and the rate comes from a role instead.
            if(expenseCreate.Rate != null && rolePermissions.ContainsKey("editrate"))
            {
                expense.Rate = (decimal)expenseCreate.Rate;
            }
            else if(userId != identity.Id)
            {
                // For another user, their active role rate on the service is used. If they have no
                // active record, the caller's role rate applies. A null rate becomes 0. For
                // example, a target user with no active record and a caller at 1200 gives 1200.
                var serviceUserById = dc.ServiceUserSimplyViews.FirstOrDefault(x => x.ServiceId == task.ServiceId && x.UserId == userId && !x.IsArchive && !x.IsDeleted);
                expense.Rate = (serviceUserById != null ? serviceUserById.Role.Rate : serviceUser.Role.Rate) ?? 0;
            }
            else
            {
                expense.Rate = serviceUser.Role.Rate ?? 0;
            }

            expense.Comments = expenseCreate.Comments;

            dc.TaskExpenses.Add(expense);
            // The expense is saved before the totals are recomputed, so a failure in the
            // recalculation below leaves the entry stored with the task totals unchanged.
            dc.SubmitChanges();
            try
            {
                // Hours is the sum of the task's minutes over 60. Entries of 90 and 30 minutes
                // give 2. Price adds minutes times rate over 60 for each entry, so 90 minutes at
                // rate 1000 gives 1500. Any exception here is swallowed.
                task.Hours = Convert.ToDecimal(task.TaskExpenses.Sum(x => x.Minutes)) / 60;
                task.Price = task.TaskExpenses.Sum(x => (decimal)x.Minutes * x.Rate / 60);
                dc.SubmitChanges();
            }
            catch
            {}
            try
            {
                // Detaching stops the context from tracking the new entity, so Get loads it again
                // from the store along with its User.
                dc.Entry(expense).State = EntityState.Detached;
                return Get(dc, principal, expense.Id);
            }
            catch (Exception ex)
            {
                // Only the inner exception's message is kept in the new exception.
                throw new Exception("Возникла ошибка при возврате созданных трудозатрат. Причина: " + ex.Message); 
            }
        }

        /// <summary>
        /// Applies only the fields that differ from the stored entry. A null field, or empty
        /// comments, means "leave unchanged", so comments cannot be cleared through this method.
        /// When nothing differs, no permission check runs, and only Get's checks apply.
        /// </summary>
        public ExpenseView Update(AlraNixDataContext dc, IAlraNixPrincipal principal, int expenseId, EditExpense expenseEdit)
        {
            var expense = dc.TaskExpenses.FirstOrDefault(x => x.Id == expenseId);
            if (expense == null)
            {
                throw new ArgumentException("Трудозатраты не найдены");
            }

            bool hasChangedTo = expenseEdit.UserId != null && expenseEdit.UserId != expense.UserId;
            bool hasChangedTime = expenseEdit.Minutes != null && expenseEdit.Minutes != expense.Minutes;
            bool hasChangedRate = expenseEdit.Rate != null && expenseEdit.Rate != expense.Rate;
            bool hasComments = !string.IsNullOrEmpty(expenseEdit.Comments);

            // The role and permission lookups are skipped when no change was requested.
            if (hasChangedTime || hasChangedRate || hasChangedTo || hasComments)
            {
                var identity = (IAlraNixIdentity)principal.Identity;

                var task = expense.Task;

                var serviceUser = dc.ServiceUserSimplyViews.FirstOrDefault(x => x.ServiceId == task.ServiceId && x.UserId == identity.Id && !x.IsArchive && !x.IsDeleted);
                if (serviceUser == null)
                {
                    throw new ArgumentException("Вы не назначены на сервис");
                }

                var perm = dc.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUser.RoleId && x.TaskTypeMainField.TaskTypeId == task.TypeId && x.TaskTypeMainField.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Expenses);
                if (perm == null || perm.CanEdit != true) throw new Exception("У вас нет прав изменять трудозатраты.");

                var rolePermissions = dc.RolePermissions
                    .Where(x => x.RoleId == serviceUser.RoleId && (x.Permission.Alias == "editothersexpenses" || x.Permission.Alias == "editrate"))
                    .ToDictionary(x => x.Permission.Alias, x => true);

                // The stored owner is checked first. Without "editothersexpenses", the caller may
                // only edit their own entries.
                if (rolePermissions.ContainsKey("editothersexpenses") == false && expense.UserId != identity.Id)
                {
                    throw new Exception("Вы не можете изменять трудозатраты других пользователей.");
                }

                // Reassigning to another user needs "editothersexpenses" unless the new user is
                // the caller. The target then passes the same executor test that Create uses.
                if (hasChangedTo)
                {
                    if (rolePermissions.ContainsKey("editothersexpenses") == false)
                    {
                        if (expenseEdit.UserId != identity.Id)
                            throw new Exception("Вы не можете изменять трудозатраты других пользователей.");
                    }

                    int[] executorIds = task.TaskExecutors.Select(x => x.UserId).ToArray();
                    int[] groupExecutorIds = dc.ExecutorGroupExecutors.Where(ege => ege.ExecutorGroupId == task.ExecutorGroupId).Select(ege => ege.UserId).ToArray();
                    var allExecutorIds = executorIds.Union(groupExecutorIds);
                    if (allExecutorIds.Contains((int)expenseEdit.UserId) == false)
                    {
                        var executor = dc.ServiceUserSimplyViews.Where(p => p.ServiceId == task.ServiceId && p.UserId == expenseEdit.UserId && p.Role.TypeId == (int)AlraNix.Domain.Enums.RoleType.Executor).FirstOrDefault();
                        if (executor == null)
                        {
                            throw new Exception("Вы пытаетесь списать трудозатраты для пользователя, который не может быть исполнителем на заявке.");
                        }
                    }

                    expense.UserId = (int)expenseEdit.UserId;                    
                }
                if (hasChangedTime)
                {
                    expense.Minutes = (int)expenseEdit.Minutes;
                }
                // A changed rate without "editrate" is ignored and not reported. The totals below
                // are still recomputed, because hasChangedRate stays true.
                if (hasChangedRate && rolePermissions.ContainsKey("editrate"))
                {
                    expense.Rate = (decimal)expenseEdit.Rate;
                }
                if (hasComments)
                {
                    expense.Comments = expenseEdit.Comments;
                }

                // The change set tells whether any tracked entity actually changed. Editor, API
                // flag and change time are only stamped when it did, so a request that changes
                // nothing leaves them as they are.
                var changeSet = dc.GetChangeSet();
                if (changeSet.Updates.Count > 0)
                {
                    expense.EditorId = identity.Id;
                    expense.IsFromApi = true;
                    expense.Changed = DateTime.Now;
                    dc.SubmitChanges();
                    // Moving an entry to another user or editing its comments does not affect the
                    // totals, so they are recomputed only when minutes or rate changed. Failures
                    // here are swallowed after the entry is saved.
                    if (hasChangedTime || hasChangedRate)
                    {
                        try
                        {
                            task.Hours = Convert.ToDecimal(task.TaskExpenses.Sum(x => x.Minutes)) / 60;
                            task.Price = task.TaskExpenses.Sum(x => (decimal)x.Minutes * x.Rate / 60);
                            dc.SubmitChanges();
                        }
                        catch
                        { }
                    }
                }                
            }
            // The result passes Get's view checks, so a caller who may edit but whose permission
            // row has a null CanEdit would still be refused here.
            return Get(dc, principal, expenseId);
        }

        /// <summary>
        /// Removes an entry when the caller's role can edit Expenses, and the entry is their own or
        /// the role holds "editothersexpenses". It then recomputes the task totals.
        /// </summary>
        public void DeleteExpense(AlraNixDataContext dc, int expenseId, IAlraNixPrincipal principal)
		{
            var expense = dc.TaskExpenses.FirstOrDefault (x => x.Id == expenseId);
			if (expense == null)
			{
                throw new ArgumentException("Трудозатраты не найдены");
			}
            var identity = (IAlraNixIdentity)principal.Identity;
            var task = expense.Task;

            var serviceUser = dc.ServiceUserSimplyViews.FirstOrDefault(x => x.ServiceId == task.ServiceId && x.UserId == identity.Id && !x.IsArchive && !x.IsDeleted);
            if (serviceUser == null)
            {
                throw new ArgumentException("Вы не назначены на сервис.");
            }

            var perm = dc.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUser.RoleId && x.TaskTypeMainField.TaskTypeId == task.TypeId && x.TaskTypeMainField.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Expenses);
            if (perm == null || perm.CanEdit != true) throw new Exception("У вас нет прав изменять трудозатраты.");

            if (expense.UserId != identity.Id)
            {
                bool hasEditOthersPermission = dc.RolePermissions.Any(x => x.RoleId == serviceUser.RoleId && x.Permission.Alias == "editothersexpenses");
                if (hasEditOthersPermission == false)
                {
                    throw new ArgumentException("Вы не можете удалять чужие трудозатраты");
                }
            }

            // The removal is saved before the totals, so an error while recomputing them leaves
            // the entry deleted.
            dc.TaskExpenses.Remove(expense);
            dc.SubmitChanges();
            try
            {
                // Totals are summed by querying the store for the task's remaining entries, not
                // through the task.TaskExpenses navigation that Create and Update use. Any
                // exception is swallowed.
                task.Hours = Convert.ToDecimal(dc.TaskExpenses.Where(x => x.TaskId == task.Id).Sum(x => x.Minutes)) / 60;
                task.Price = dc.TaskExpenses.Where(x => x.TaskId == task.Id).Sum(x => (decimal)x.Minutes * x.Rate / 60);
                dc.SubmitChanges();
            }
            catch
            { }
		}
    }
}
