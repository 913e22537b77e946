namespace AlraNix.Domain.Helpers
{
    /// <summary>Keys of SystemFields rows that switch widgets on, lower case as they are compared.</summary>
    public static class WIDGETKEY
    {
        public const string WHATSAPPAPI = "whatsappapi";
    }
}
