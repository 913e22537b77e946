// Stand-in for the unserved package EFCore.BulkExtensions: the called bulk/batch methods, handing on to EF Core (entry states + SaveChanges, ExecuteUpdate/ExecuteDelete).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace EFCore.BulkExtensions
{
    public class BulkConfig
    {
        // EF Core always reads generated keys back into the entities.
        public bool SetOutputIdentity { get; set; }
    }

    public static class DbContextBulkExtensions
    {
        public static Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig bulkConfig = null, CancellationToken cancellationToken = default) where T : class
            => SaveAsync(context, entities, EntityState.Added, cancellationToken);

        public static Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig bulkConfig = null, CancellationToken cancellationToken = default) where T : class
            => SaveAsync(context, entities, EntityState.Modified, cancellationToken);

        // Only the rows themselves are written (not their navigations), and entities that were not tracked before are left untracked afterwards, as the bulk library does.
        private static async Task SaveAsync<T>(DbContext context, IEnumerable<T> entities, EntityState state, CancellationToken cancellationToken) where T : class
        {
            var list = entities.ToList();
            if (list.Count == 0) return;
            var attached = new List<T>();
            foreach (var e in list)
            {
                var entry = context.Entry(e);
                if (entry.State == EntityState.Detached) attached.Add(e);
                entry.State = state;
            }
            try { await context.SaveChangesAsync(cancellationToken); }
            finally { foreach (var e in attached) context.Entry(e).State = EntityState.Detached; }
        }
    }

    public static class IQueryableBatchExtensions
    {
        public static Task<int> BatchDeleteAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken = default) where T : class
            => query.ExecuteDeleteAsync(cancellationToken);

        // Each member assignment of the "s => new T { A = ... }" expression becomes one SetProperty of ExecuteUpdate.
        public static Task<int> BatchUpdateAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateExpression, CancellationToken cancellationToken = default) where T : class
        {
            var init = updateExpression.Body as MemberInitExpression ?? throw new ArgumentException("BatchUpdate needs a 's => new T { ... }' expression");
            var param = updateExpression.Parameters[0];
            var setProperty = typeof(UpdateSettersBuilder<T>).GetMethods()
                .Single(m => m.Name == "SetProperty" && m.GetParameters()[1].ParameterType.IsGenericType
                    && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>));
            return query.ExecuteUpdateAsync(b =>
            {
                foreach (var a in init.Bindings.Cast<MemberAssignment>())
                {
                    var type = a.Expression.Type;
                    var funcType = typeof(Func<,>).MakeGenericType(typeof(T), type);
                    var prop = Expression.Lambda(funcType, Expression.MakeMemberAccess(param, a.Member), param);
                    var value = Expression.Lambda(funcType, a.Expression, param);
                    setProperty.MakeGenericMethod(type).Invoke(b, new object[] { prop, value });
                }
            }, cancellationToken);
        }
    }
}
