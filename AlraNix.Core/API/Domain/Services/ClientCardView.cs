/*
 * Holds the data for one client card: the company, the contact, an optional service, a task type,
 * a phone number and a timestamp, exposed as plain settable properties with no logic.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Models;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common;
using Newtonsoft.Json;
using AlraNix.API.Toolkit;
using System.Data.Common;
using System;

namespace AlraNix.API.Domain.Services
{
    public class ClientCardView
    {
        /// <summary>
        /// The card's own Id is a string, while the company and contact ids are integers.
        /// </summary>
        public string Id { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public int ContactId { get; set; }
        public string ContactName { get; set; }
        /// <summary>
        /// ServiceId is nullable, so a card need not refer to a service.
        /// </summary>
        public int? ServiceId { get; set; }
        public int TaskType { get; set; }
        public string Phone { get; set; }
        public DateTime TimeStamp { get; set; }

    }
}
