using AlraNix.Domain.Enums;

namespace AlraNix.Domain.Models.Base
{
    /// <summary>
    /// Base of the entities: hooks that SubmitChanges and the materializer call.
    /// </summary>
    public abstract class EntityBase
    {
        /// <summary>Called after the entity is read from the database.</summary>
        public virtual void OnLoaded() { }

        /// <summary>Called by SubmitChanges before the save, with the pending action.</summary>
        public virtual void OnSaving(ChangeAction action, AlraNixDataContext dc) { }

        /// <summary>Called by SubmitChanges after all saves.</summary>
        public virtual void OnSaved() { }
    }
}
