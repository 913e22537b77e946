/*
 * Flat row describing a service for listings: ids, code, texts, archive and public flags, workflow
 * name, a row class string, a pipe-delimited Path with derived depth, and owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class ServiceDetails
    {
        public int Id { get; set; }
        public int ServiceId { get; set; }
        public string Code { get; set; }
        public string Name {get; set;}

        public string Description {get; set;}

        public bool IsArchive {get; set;}

        public bool IsPublic { get; set; }

        public string WorkflowName { get; set; }

        public string RowClass { get; set; }

        /// <summary>
        /// Level derives depth from the separators in this string, so it must be set before Level
        /// is read.
        /// </summary>
        public string Path { get; set; }
        public string FullName { get; set; }

        public bool HasChildren { get; set; }

        /// <summary>
        /// Counts '|' separators in Path minus one, so "1|" gives 0 and "1|5|" gives 1; throws if
        /// Path is null.
        /// </summary>
        public int Level
        {
            get
            {
                return Path.Count(c => c == '|') - 1;
            }
        }
        /// <summary>
        /// Nothing here creates this list, so it stays null until assigned.
        /// </summary>
        public List<ServiceOwner> Owner { get; set; }
    }
}
