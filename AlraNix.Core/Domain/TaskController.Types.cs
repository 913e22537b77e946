namespace AlraNix.Domain
{
    public static class Privilegies
    {
        public const string CanAddCategoryToService = "canaddcategorytoservice";
    }

    public class SearchFilters
    {
        public SearchFilters(string q) { FindQ = q?.Trim(); }
        public string FindQ { get; }
    }
}
