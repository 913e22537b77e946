/*
 * Filter criteria for company documents. Every member is optional, and each date (Changed,
 * Created, DateBegin, DateEnd) comes as an exact value plus LessThan and MoreThan bounds. Company
 * ids arrive as one string.
 */
using System;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Domain.Models.Views
{
    public class CompanyDocumentFilter
    {
        public bool? IsActive { get; set; }
        /// <summary>
        /// Recomputed from CompanyIds through RequestHelper.GetIdsFromString on every read, so it
        /// has no setter and changes only when CompanyIds changes.
        /// </summary>
        public int[] ArrayOfCompanyIds => RequestHelper.GetIdsFromString(CompanyIds);
        public int? TypeId { get; set; }
        public string FileName { get; set; }
        public string NameFromUser { get; set; }
        public string CompanyIds { get; set; }
        public DateTime? Changed { get; set; }
        public DateTime? ChangedLessThan { get; set; }
        public DateTime? ChangedMoreThan { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? CreatedLessThan { get; set; }
        public DateTime? CreatedMoreThan { get; set; }
        public DateTime? DateBegin { get; set; }
        public DateTime? DateBeginLessThan { get; set; }
        public DateTime? DateBeginMoreThan { get; set; }
        public DateTime? DateEnd { get; set; }
        public DateTime? DateEndLessThan { get; set; }
        public DateTime? DateEndMoreThan { get; set; }
    }
}
