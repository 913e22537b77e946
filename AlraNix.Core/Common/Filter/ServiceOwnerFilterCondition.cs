using System.Linq;
using AlraNix.Common.Domain;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Filter by service owners: the rows of the ServiceOwners collection that are not substitutes
    /// (the substitutes are filtered by ServiceOwnerDeputiesFilterCondition).
    /// </summary>
    public class ServiceOwnerFilterCondition<TEntity, SubEntity> : UserRelationFilterCondition<TEntity, SubEntity>
        where TEntity : class, new()
        where SubEntity : class, IEntity, new()
    {
        public ServiceOwnerFilterCondition(string childProperty, string parentField, string parentColumn, string caption, IQueryable<SubEntity> dictionary, int userid, string service = null, string redirectUrl = null, string classes = "")
            : base(childProperty, parentField, parentColumn, caption, dictionary, userid, service, redirectUrl, classes) { }

        protected override string ChildCondition => "!IsSubstitute";
    }
}
