/*
 * Plain id/name pairs; the hashed variant recomputes HashId on every read by passing Id's
 * invariant-culture text to FormatHelper.EncodeRsa.
 */
using System.Globalization;

namespace AlraNix.Domain.ViewModels
{
    public class IdName
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class IdNameHash
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string HashId => AlraNix.Common.Helpers.FormatHelper.EncodeRsa(Id.ToString(CultureInfo.InvariantCulture));
    }
}
