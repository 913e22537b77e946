namespace AlraNix.Domain
{
    public enum TariffPlan
    {
        /// <summary>
        /// Numbers are stored; Free is 7.
        /// </summary>
        SaaS = 1,
        Professional = 2,
        Enterprise = 3,
        FreeLance = 4,
        SaaSPlus = 5,
        Standart = 6,
        Free = 7
    }
}
