/*
 * Custom field ids, used as CustomFieldId and customfieldN form keys.
 */
namespace AlraNix.Mvc.Models
{
    public enum Fields
    {
        Datetimerequest = 7,
        Passengerfio = 8,
        Passengertel = 9,
        Goingfrom = 10,
        Purpose = 11,
        Payer = 12,
        Car = 13
    }
}
