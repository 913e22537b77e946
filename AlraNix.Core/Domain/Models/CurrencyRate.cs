using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Курс валюты на дату
    /// </summary>
    [Table("CurrencyRate")]
    public class CurrencyRate : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int CurrencyId { get; set; }
        public DateTime Date { get; set; }
        public decimal Rate { get; set; }
    }
}
