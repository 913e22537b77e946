/*
 * Ten tariff plans coded 0 to 9, with Default as 0 and SuperLite as 9.
 */
namespace AlraNix.Domain
{
    public enum TariffPlan
    {
        Default = 0,
        SaaS = 1,
        Professional = 2,
        Enterprise = 3,
        FreeLance = 4,
        SaaSPlus = 5,
        Standart = 6,
        Free = 7,
        Basic_911 = 8,
        SuperLite = 9
    }
}
