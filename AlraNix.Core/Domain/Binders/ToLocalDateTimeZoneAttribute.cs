using System;
namespace AlraNix.Domain.Binders
{
    /// <summary>
    ///     Atribute that indicates that the property values will be converted to local timezone
    /// </summary>
    public class ToLocalDateTimeZoneAttribute:Attribute
    {
        
    }
}
