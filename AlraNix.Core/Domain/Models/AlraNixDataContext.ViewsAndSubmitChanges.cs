/*
 * Extends the data context with two composed LINQ query views and a SubmitChanges routine.
 * vw_TaskUsers gathers every way a user is tied to a task into task, user and company rows, while
 * WorkflowRuleViews flattens each workflow rule against its services, task types, asset types and
 * categories. SubmitChanges snapshots the changed entries, calls OnSaving on each EntityBase among
 * them, saves, runs the file checks on added task lifetimes and tasks, saves again if any check
 * reports true, and finally calls OnSaved on the same snapshot.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace AlraNix.Domain.Models;

public partial class AlraNixDataContext : ISubmitChanges
{
    /// <summary>
    /// Concat does not remove duplicates, so a user who is, for example, both executor and creator
    /// of one task yields two identical rows.
    /// </summary>
    public virtual IQueryable<vw_TaskUser> vw_TaskUsers => (from s in TaskExecutors
                                                           select new vw_TaskUser
                                                           {
                                                               TaskId = s.TaskId,
                                                               UserId = s.UserId,
                                                               CompanyId = s.User.CompanyId
                                                           }

                                                           ).Concat(

                                                  from s in TaskParticipants
                                                  select new vw_TaskUser
                                                  {
                                                      TaskId = s.TaskId,
                                                      UserId = s.UserId,
                                                      CompanyId = s.User.CompanyId
                                                  }).Concat(

                                                  from s in Coordinators
                                              where s.TaskId != null
                                              select new vw_TaskUser
                                              {
                                                  // Rows with a null TaskId are filtered out just
                                                  // above, so Value is only read when TaskId has a
                                                  // value.
                                                  TaskId = s.TaskId.Value,
                                                  UserId = s.UserId,
                                                  CompanyId = s.User.CompanyId
                                              }).Concat(

                                               from s in Tasks
                                               select new vw_TaskUser
                                               {
                                                   // Every task contributes its creator as a member.
                                                   TaskId = s.Id,
                                                   UserId = s.CreatorId,
                                                   CompanyId = s.Creator.CompanyId
                                               }).Concat(

                                               from s in Tasks
                                               from ege in s.ExecutorGroup.ExecutorGroupExecutors
                                               select new vw_TaskUser
                                               {
                                                   // Each member of the task's executor group becomes a
                                                   // row; a task whose group has no members contributes
                                                   // nothing here.
                                                   TaskId = s.Id,
                                                   UserId = ege.UserId,
                                                   CompanyId = ege.User.CompanyId
                                               });

    /// <summary>
    /// Each DefaultIfEmpty turns its step into a left join, so the row count per rule is the
    /// product of its list sizes with empty lists counted as one; a rule with 2 services, 3 task
    /// types, no asset types and no categories gives 2 × 3 × 1 × 1 = 6 rows with null AssetTypeId
    /// and CategoryId.
    /// </summary>
    public IQueryable<WorkflowRuleView> WorkflowRuleViews => (from wr in WorkflowRules
                                                              from wrs in wr.WorkflowRuleServices.DefaultIfEmpty()
                                                              select new { wr, ServiceId = wrs.ServiceId }

                                                              into s

                                                              from wrtt in s.wr.WorkflowRuleTaskTypes.DefaultIfEmpty()
                                                              select new { s.wr, s.ServiceId, wrtt.TaskTypeId }

                                                              into s

                                                              from wrat in s.wr.WorkflowRuleAssetTypes.DefaultIfEmpty()
                                                              select new
                                                              {
                                                                  s.wr,
                                                                  s.ServiceId,
                                                                  s.TaskTypeId,
                                                                  wrat.AssetTypeId
                                                              }

                                                              into s

                                                              from wrc in s.wr.WorkflowRuleCategories.DefaultIfEmpty()
                                                              select new WorkflowRuleView
                                                              {
                                                                  AssetTypeId = s.AssetTypeId,
                                                                  CategoryId = wrc.CategoryId,
                                                                  ServiceId = s.ServiceId,
                                                                  TaskTypeId = s.TaskTypeId,
                                                                  WorkflowId = s.wr.WorkflowId,
                                                                  WorkflowRuleId = s.wr.Id,
                                                                  Weight = s.wr.Weight
                                                              }).AsQueryable();

    public void SubmitChanges()
    {
        // Property edits on tracked entities only show up in entry states after change detection,
        // so this must run before the states are read.
        ChangeTracker.DetectChanges();
        // The list is taken before saving because SaveChanges resets entry states; the same
        // snapshot later drives OnSaved.
        var entities = ChangeTracker
            .Entries()
            .Where(e => e.State != EntityState.Detached && e.State != EntityState.Unchanged)
            .ToList();

        var lstTl = entities
               .Where(s => s.State == EntityState.Added)
               .Select(s => s.Entity).OfType<TaskLifetime>()
               .Where(s => !string.IsNullOrEmpty(s.AddedFiles)).ToList();

        // The lstTl.Count check makes this list empty whenever no added lifetime carries files,
        // even if tasks here have Files set.
        var lstT = entities.Where(s => s.State == EntityState.Added || s.State == EntityState.Modified)
                .Select(s => s.Entity)
                .OfType<Task>()
                .Where(s => !string.IsNullOrEmpty(s.Files) && lstTl.Count > 0).ToList();

        if (ChangeTracker.HasChanges())
        {
            foreach (var entity in entities)
            {
                if (entity.Entity is EntityBase entityBase)
                {
                    // Added maps to Insert, Deleted to Delete, and any other remaining state, in
                    // practice Modified, to Update.
                    entityBase
                        .OnSaving(entity.State == EntityState.Added ? ChangeAction.Insert :
                        entity.State == EntityState.Deleted ? ChangeAction.Delete : ChangeAction.Update, this);
                }
            }
        }

        // This first save must happen before the file checks, which run on the saved lifetimes and
        // tasks.
        SaveChanges();

        var deletedFiles = false;

        foreach (var tl in lstTl)
        {
            // The non-short-circuit |= makes every check run even after one has already returned
            // true.
            deletedFiles |= tl.CheckAddedFiles();
        }
        foreach (var t in lstT)
        {
            deletedFiles |= t.CheckAddedFiles(this);
        }

        if (deletedFiles)
        {
            // A second save only happens when some check returned true, storing whatever the
            // checks changed.
            SaveChanges();
        }

        // OnSaved runs after both saves and only for entries in the earlier snapshot.
        foreach (var entity in entities)
        {
            if (entity.Entity is EntityBase entityBase)
            {
                entityBase.OnSaved();
            }
        }
    }
}
