/*
 * A company: names, domain, service desk path, archive flag, optional parent and path, optional AD
 * guid, language, time zone, optional type, manager and contact person, address, web, note, phone
 * and email, last change time and a Data string.
 */
using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class CompanyView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Domain { get; set; }
        public string ServiceDeskPath { get; set; }
        public bool IsArchive { get; set; }
        public int? ParentId { get; set; }
        public string? Path { get; set; }
        public Guid? ADGuid { get; set; }
        public string CurrentLanguage { get; set; }
        public string TimeZone { get; set; }
        public int? TypeId { get; set; }
        public string Address { get; set; }
        public string WEB { get; set; }
        public int? ManagerId { get; set; }
        public string Note { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public int? ContactPersonId { get; set; }
        public DateTime? Changed { get; set; }
        public string Data { get; set; }
    }
}
