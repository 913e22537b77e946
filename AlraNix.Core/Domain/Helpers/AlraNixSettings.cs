namespace AlraNix.Domain.Helpers
{
    /// <summary>Keys of Settings rows, lower case as they are compared.</summary>
    public static class AlraNixSettings
    {
        public const string SYSTEMPATH = "systempath";
    }
}
