using AlraNix.Common.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext : DbContext, ISubmitChanges
    {
        private static readonly IMemoryCache _staticCache = new MemoryCache(new MemoryCacheOptions());
        private readonly IMemoryCache memoryCache = AppServicesHelper.Services?.GetService<IMemoryCache>() ?? _staticCache;
        private readonly string _connectionString;
        private readonly bool _enableRetryOnFailure;

        static AlraNixDataContext()
        {
            // The code stores local DateTime values (DateTime.Now) in "timestamp without time zone".
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        /// <summary>Connection string of the current application (or tenant, by X-free-dbname).</summary>
        public static string ConnectionString => DataBaseHelper.GetConnectionString();

        public AlraNixDataContext() : this(ConnectionString) { }

        public AlraNixDataContext(string connectionString) : this(connectionString, false) { }

        public AlraNixDataContext(string connectionString, bool enableRetryOnFailure) : this(connectionString, enableRetryOnFailure, null) { }

        /// <summary>
        /// dbPrefixFromXHeader fills {@HeaderDbName} when the string still holds it (a context made off the request thread).
        /// </summary>
        public AlraNixDataContext(string connectionString, bool enableRetryOnFailure, string dbPrefixFromXHeader)
        {
            if (connectionString != null && connectionString.Contains("{@HeaderDbName}"))
                connectionString = connectionString.Replace("{@HeaderDbName}", dbPrefixFromXHeader ?? "");
            _connectionString = connectionString;
            _enableRetryOnFailure = enableRetryOnFailure;
        }

        /// <summary>For a host that configures the context itself (AddDbContext, tests).</summary>
        public AlraNixDataContext(DbContextOptions<AlraNixDataContext> options) : base(options) { }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseNpgsql(_connectionString, o => { if (_enableRetryOnFailure) o.EnableRetryOnFailure(); else o.ExecutionStrategy(d => new BufferingExecutionStrategy(d)); });
            optionsBuilder.UseLazyLoadingProxies().AddInterceptors(LoadedInterceptor.Instance);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("public");
            // User.AssetOwner/AssetLinks pair with Owner/SecondUser; without this EF cannot tell where Creator belongs.
            modelBuilder.Entity<Asset>().HasOne(a => a.Creator).WithMany().HasForeignKey(a => a.CreatorId);
            modelBuilder.Entity<AssetLink>().HasOne(a => a.Creator).WithMany().HasForeignKey(a => a.CreatorId);
            // A priority or status that tasks hold is refused by the database (schema.sql), so its tasks are not deleted with it.
            modelBuilder.Entity<Task>().HasOne(t => t.Priority).WithMany().HasForeignKey(t => t.PriorityId).OnDelete(DeleteBehavior.ClientNoAction);
            modelBuilder.Entity<Task>().HasOne(t => t.Status).WithMany(s => s.Tasks).HasForeignKey(t => t.StatusId).OnDelete(DeleteBehavior.ClientNoAction);
            foreach (var t in new[] { typeof(SDF_SplitStringResult), typeof(NameOrderResult), typeof(KBTagValueOrderResult), typeof(TaskStatusTransitionResult), typeof(IdResult) })
                modelBuilder.Entity(t).HasNoKey().ToTable((string)null);

            var ctx = typeof(AlraNixDataContext);
            foreach (var m in ctx.GetMethods().Where(m => m.DeclaringType == ctx && (m.Name.StartsWith("uf_") || m.Name.StartsWith("tf_") || m.Name.StartsWith("SDF_"))
                                                     && m.GetParameters().Length > 0))
                modelBuilder.HasDbFunction(m).HasName(m.Name).HasSchema("public");
        }

        /// <summary>
        /// Never retries, but makes EF read each result set whole before it is used: PostgreSQL has
        /// one open command per connection, and lazy loads happen while a query is being read.
        /// </summary>
        private sealed class BufferingExecutionStrategy : ExecutionStrategy
        {
            public BufferingExecutionStrategy(ExecutionStrategyDependencies dependencies) : base(dependencies, 0, TimeSpan.Zero) { }
            public override bool RetriesOnFailure => true;
            protected override void OnFirstExecution() { }
            protected override bool ShouldRetryOn(Exception exception) => false;
        }

        /// <summary>Calls OnLoaded on every entity read from the database.</summary>
        private sealed class LoadedInterceptor : IMaterializationInterceptor
        {
            public static readonly LoadedInterceptor Instance = new LoadedInterceptor();

            public object InitializedInstance(MaterializationInterceptionData materializationData, object entity)
            {
                (entity as EntityBase)?.OnLoaded();
                return entity;
            }
        }

        #region LINQ to SQL members

        public int CommandTimeout
        {
            get => Database.GetCommandTimeout() ?? 30;
            set => Database.SetCommandTimeout(value);
        }

        public IQueryable<Status> Statuses => Status;

        public ModelChangedList GetChangeSet()
        {
            ChangeTracker.DetectChanges();
            var res = new ModelChangedList();
            foreach (var e in ChangeTracker.Entries())
            {
                if (e.Entity is not EntityBase eb) continue;
                if (e.State == EntityState.Added) res.Inserts.Add(eb);
                else if (e.State == EntityState.Modified) res.Updates.Add(eb);
                else if (e.State == EntityState.Deleted) res.Deletes.Add(eb);
            }
            return res;
        }

        public void SubmitIfChanged()
        {
            ChangeTracker.DetectChanges();
            if (ChangeTracker.HasChanges())
                SubmitChanges();
        }

        /// <summary>SubmitChanges, saving asynchronously; detectChanges false when the caller has just detected them.</summary>
        public async System.Threading.Tasks.Task SubmitChangesAsync(bool detectChanges = true, CancellationToken cancellationToken = default)
        {
            if (detectChanges) ChangeTracker.DetectChanges();
            var entities = ChangeTracker.Entries().Where(e => e.State != EntityState.Detached && e.State != EntityState.Unchanged).ToList();
            var lstTl = entities.Where(s => s.State == EntityState.Added).Select(s => s.Entity).OfType<TaskLifetime>()
                .Where(s => !string.IsNullOrEmpty(s.AddedFiles)).ToList();
            var lstT = entities.Where(s => s.State == EntityState.Added || s.State == EntityState.Modified).Select(s => s.Entity)
                .OfType<Task>().Where(s => !string.IsNullOrEmpty(s.Files) && lstTl.Count > 0).ToList();
            foreach (var e in entities)
                (e.Entity as EntityBase)?.OnSaving(e.State == EntityState.Added ? ChangeAction.Insert
                    : e.State == EntityState.Deleted ? ChangeAction.Delete : ChangeAction.Update, this);
            await SaveChangesAsync(cancellationToken);
            var deletedFiles = false;
            foreach (var tl in lstTl) deletedFiles |= tl.CheckAddedFiles();
            foreach (var t in lstT) deletedFiles |= t.CheckAddedFiles(this);
            if (deletedFiles) await SaveChangesAsync(cancellationToken);
            foreach (var e in entities) (e.Entity as EntityBase)?.OnSaved();
        }

        /// <summary>
        /// Submits; on a concurrency conflict keeps the current values, retries once and returns the conflicts.
        /// </summary>
        public IEnumerable<string> ForcedSubmitChanges()
        {
            try { SubmitChanges(); }
            catch (DbUpdateConcurrencyException ex)
            {
                var results = ResolveConflicts(ex);
                try { SubmitChanges(); }
                catch (DbUpdateConcurrencyException) { results.Add(ResourceHelper.GeneralResource("Errors.ConflictRepeated")); return results; }
                return results;
            }
            return new List<string>();
        }

        public async Task<IEnumerable<string>> ForcedSubmitChangesAsync()
        {
            try { await SubmitChangesAsync(); }
            catch (DbUpdateConcurrencyException ex)
            {
                var results = ResolveConflicts(ex);
                try { await SubmitChangesAsync(); }
                catch (DbUpdateConcurrencyException) { results.Add(ResourceHelper.GeneralResource("Errors.ConflictRepeated")); return results; }
                return results;
            }
            return new List<string>();
        }

        private static List<string> ResolveConflicts(DbUpdateConcurrencyException ex)
        {
            var results = new List<string>();
            foreach (var entry in ex.Entries)
            {
                var dbValues = entry.GetDatabaseValues();
                results.Add(string.Join(Environment.NewLine, entry.Properties.Where(p => p.IsModified).Select(p =>
                    string.Format(ResourceHelper.GeneralResource("Errors.ConflictError"), entry.Metadata.ClrType, p.Metadata.Name,
                        p.OriginalValue, p.CurrentValue, dbValues?[p.Metadata.Name]))));
                if (dbValues == null) entry.State = EntityState.Detached;
                else entry.OriginalValues.SetValues(dbValues);
            }
            return results;
        }

        /// <summary>Restores the entities marked for deletion.</summary>
        public void DiscardDeletes()
        {
            foreach (var e in ChangeTracker.Entries().Where(e => e.State == EntityState.Deleted).ToList())
                e.State = EntityState.Unchanged;
        }

        /// <summary>Drops every pending insert, update and delete.</summary>
        public void DiscardChanges()
        {
            foreach (var e in ChangeTracker.Entries().ToList())
            {
                if (e.State == EntityState.Added) e.State = EntityState.Detached;
                else if (e.State == EntityState.Modified || e.State == EntityState.Deleted)
                {
                    e.CurrentValues.SetValues(e.OriginalValues);
                    e.State = EntityState.Unchanged;
                }
            }
        }

        /// <summary>Detects the changes of all entities; true when there are some.</summary>
        public bool DetectChanges()
        {
            ChangeTracker.DetectChanges();
            return ChangeTracker.HasChanges();
        }

        public void DetectChanges(object entity) => Entry(entity).DetectChanges();

        /// <summary>A command on the context's connection.</summary>
        public System.Data.Common.DbCommand CreateCommand() => Database.GetDbConnection().CreateCommand();

        public void DetachAll() => ChangeTracker.Clear();

        public void Refresh(object entity) => Entry(entity).Reload();

        public int ExecuteCommand(string command, params object[] parameters) => Database.ExecuteSqlRaw(command, parameters);

        public IEnumerable<T> ExecuteQuery<T>(string query, params object[] parameters) => Database.SqlQueryRaw<T>(query, parameters).ToList();

        public void TryOpenConnection()
        {
            if (Database.GetDbConnection().State != ConnectionState.Open) Database.OpenConnection();
        }

        public void TryCloseConnection()
        {
            if (Database.GetDbConnection().State != ConnectionState.Closed) Database.CloseConnection();
        }

        public DbSet<T> GetTable<T>() where T : class => Set<T>();

        public IQueryable GetTable(Type type) =>
            (IQueryable)typeof(DbContext).GetMethod(nameof(Set), Type.EmptyTypes).MakeGenericMethod(type).Invoke(this, null);

        /// <summary>The set of the entity whose class or table has this name; null if none.</summary>
        public IQueryable GetTableByName(string name)
        {
            var et = Model.GetEntityTypes().FirstOrDefault(t => !t.IsOwned() && t.ClrType.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                     ?? Model.GetEntityTypes().FirstOrDefault(t => string.Equals(t.GetTableName(), name, StringComparison.OrdinalIgnoreCase))
                     ?? Model.FindEntityType(GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)?.PropertyType.GenericTypeArguments.FirstOrDefault() ?? typeof(object));
            return et == null ? null : GetTable(et.ClrType);
        }

        public async Task<User> FindUserAsync(int id) => await Users.FindAsync(id);

        public async Task<Service> FindServiceAsync(int id) => await Services.FindAsync(id);

        public async Task<Role> FindRoleAsync(int id) => await Roles.FindAsync(id);

        #endregion

        #region Cache

        public string[] GetPermissionsByRole(int roleId) =>
            _getPermissionsRole().TryGetValue(roleId, out var p) ? p : Array.Empty<string>();

        public string GetSettingByKey(string key) => GetSetting(key)?.Value;

        public List<StatusView> GetStatuses() =>
            memoryCache.GetOrCreate("statuses", entry =>
            {
                entry.SlidingExpiration = TimeSpan.FromDays(1);
                return Status.AsNoTracking().ToList().Select(s => new StatusView
                {
                    Id = s.Id, NameXml = s.NameXml, IsCommentRequired = s.IsCommentRequired, IsExternal = s.IsExternal,
                    IsConcurrence = s.IsConcurrence, SortOrder = s.SortOrder, Image16 = s.Image16, Image24 = s.Image24,
                    IsFinal = s.IsFinal, IsInitial = s.IsInitial, IsFixed = s.IsFixed, IsDeadlineAccountingPaused = s.IsDeadlineAccountingPaused
                }).OrderBy(s => s.SortOrder).ToList();
            });

        public List<TaskTypeView> GetTaskTypes() =>
            memoryCache.GetOrCreate("taskTypes", entry =>
            {
                entry.SlidingExpiration = TimeSpan.FromDays(1);
                return TaskTypes.AsNoTracking().Include(t => t.TaskTypeFields).OrderBy(t => t.SortOrder).ToList().Select(t => new TaskTypeView
                {
                    Id = t.Id, NameXml = t.NameXml, DescriptionXml = t.DescriptionXml, Image16 = t.Image16, SortOrder = t.SortOrder,
                    Controller = t.ControllerName, IsStandart = t.IsStandart, IsArchive = t.IsArchive,
                    TaskTypeFields = t.TaskTypeFields.OrderBy(f => f.SortOrder).Select(f => new TaskTypeFieldView
                    {
                        Id = f.Id, FieldType = (FieldType)f.FieldTypeId, NameXml = f.NameXml, ShowAdditionalFields = f.ShowAdditionalFields
                    }).ToList()
                }).ToList();
            });

        public List<TaskTypeFieldPermissionView> GetTaskTypeFieldPermissions(IEnumerable<int> taskTypeFieldIds) =>
            _getTaskTypeFieldPermission(taskTypeFieldIds);

        public List<TaskMainFieldsPermissionView> GetTaskTypeMainFieldPermissions(int taskTypeId, int serviceRoleId) =>
            _getTaskTypeMainFieldPermission(taskTypeId, serviceRoleId);

        public User GetCurrentUser(IAlraNixPrincipal principal)
        {
            var id = (principal?.Identity as IAlraNixIdentity)?.Id ?? 0;
            return Users.FirstOrDefault(u => u.Id == id);
        }

        public T GetCacheByCacheKey<T>(string key) => memoryCache.TryGetValue(key, out T value) ? value : default;

        public void SetCacheByCacheKey<T>(string key, T value, TimeSpan slidingExpiration) =>
            memoryCache.Set(key, value, new MemoryCacheEntryOptions { SlidingExpiration = slidingExpiration });

        public void ClearCacheByCacheKey(string key) => memoryCache.Remove(key);

        public void ClearCachePermissions() => memoryCache.Remove("permissions_roles");

        public void ClearCacheSettings() => memoryCache.Remove("settings");

        public void ClearCacheStatuses() => memoryCache.Remove("statuses");

        public void ClearCacheTaskTypes() => memoryCache.Remove("taskTypes");

        public void ClearCacheTaskTypeFieldPermissions() => memoryCache.Remove("taskTypeFieldPermission");

        public void ClearCacheTaskMainFieldsPermissions() => Enum.GetNames(typeof(LanguageEnum)).ToList().ForEach(l => memoryCache.Remove("taskTypeMainFieldPermission" + l.ToLowerInvariant()));

        /// <summary>The two-factor code last sent to this user, or null.</summary>
        public User2FaView GetUser2Fa(int userId) => GetCacheByCacheKey<User2FaView>("user2fa_" + userId);

        /// <summary>Makes a new six-digit code for the user, kept for a day.</summary>
        public User2FaView SetUser2Fa(User user, bool rememberMe)
        {
            var res = new User2FaView
            {
                Id = user.Id, Email = user.Email, RememberMe = rememberMe, Date = DateTime.Now,
                Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6")
            };
            memoryCache.Set("user2fa_" + user.Id, res, TimeSpan.FromDays(1));
            return res;
        }

        #endregion
    }

    /// <summary>LINQ to SQL style set methods.</summary>
    public static class DbSetSubmitExtensions
    {
        public static void InsertOnSubmit<T>(this DbSet<T> set, T entity) where T : class => set.Add(entity);

        public static void InsertAllOnSubmit<T>(this DbSet<T> set, IEnumerable<T> entities) where T : class => set.AddRange(entities);

        public static void DeleteOnSubmit<T>(this DbSet<T> set, T entity) where T : class => set.Remove(entity);

        public static void DeleteAllOnSubmit<T>(this DbSet<T> set, IEnumerable<T> entities) where T : class => set.RemoveRange(entities.ToList());
    }

    public class SettingView
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
