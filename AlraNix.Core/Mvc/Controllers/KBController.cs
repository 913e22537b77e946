using System;
using System.Collections.Generic;
using AlraNix.Domain.Models;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Value type, so assigning or returning it copies all fields.
    /// </summary>
    public struct KBDocumentResult
    {
        public KBDocument KBDocument { get; set; } //Сами данные
        public bool CanBeEdited { get; set; }   //есть ли права на редактирование
        public string CreatorName { get; set; } //Имя создателя статьи(для временных недоредактированных и тд)
        public string EditorName { get; set; } //Имя редактора статьи
        public string ActionInfo { get; set; } // доп. инфо (статья устарела, и тд)
        public IEnumerable<KBTag> KBTags { get; set; }	//tags
    }

    public struct KbTagAJAXResult
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    // For correct working difference between tags (Does not matter which tags because filter for selects only prepared names)
    public class KBDocumentTagComparer : IEqualityComparer<KBDocumentTag> {
        public bool Equals (KBDocumentTag x, KBDocumentTag y) {
            // Equality is by reference: two links match only when they point at the same KBTag
            // instance and the same KBDocument instance, so equal-valued copies loaded separately
            // count as different.
            return (object)x.KBTag == (object)y.KBTag && (object)x.KBDocument == (object)y.KBDocument;
    	}

        public int GetHashCode (KBDocumentTag obj) {
            // Hash from the same two properties as Equals, so links that compare equal always land
            // in one bucket.
            return HashCode.Combine(obj.KBTag, obj.KBDocument);
        }
    }
}
