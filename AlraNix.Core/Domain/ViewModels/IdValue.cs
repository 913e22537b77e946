/*
 * An id/name pair with one extra string value.
 */
using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    public class IdValue : IdName
    {
        public string Value { get; set; }
    }
}
