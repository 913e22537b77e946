using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// A saved table/filter state of a user (see StateInitializer): Key is the plain or MD5 key,
    /// Value the url-encoded, possibly "cmp"-compressed state.
    /// </summary>
    [Table("SerializedState")]
    public class SerializedState : EntityBase
    {
        [Key]
        public int Id { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    public partial class AlraNixDataContext
    {
        public virtual Microsoft.EntityFrameworkCore.DbSet<SerializedState> SerializedStates { get; set; }
    }
}
