/*
 * Entity in the SmsGateway table that stores the settings for one SMS gateway: its name, sender
 * number, login credentials, gateway address and site address, plus a flag that disables it.
 */
using AlraNix.Common.Domain;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("SmsGateway")]
    public class SmsGateway : EntityBase, IEntity
    {

        /// <summary>
        /// Sets only five properties; SiteURL and Disabled keep their defaults and must be assigned
        /// separately.
        /// </summary>
        public SmsGateway(string sender, string login, string password, string gatewayURL, string name)
        {
            FromPhone = sender;
            UserName = login;
            Password = password;
            GatewayURL = gatewayURL;
            Name = name;
        }

        public SmsGateway()
        {
            
        }

        [Key]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string FromPhone { get; set; }

        [Required]
        public string UserName { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string GatewayURL { get; set; }

        [Required]
        public string SiteURL { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// These unmapped aliases read and write the stored properties directly, so each pair
        /// always agrees and no extra columns are persisted.
        /// </summary>
        [NotMapped] public string Sender { get => FromPhone; set => FromPhone = value; }
        [NotMapped] public string Login { get => UserName; set => UserName = value; }
        [NotMapped] public string Uri { get => GatewayURL; set => GatewayURL = value; }
    }
}
