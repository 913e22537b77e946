namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// An asset as listed in pickers: id and full name.
    /// </summary>
    public class AssetViewModel
    {
        public AssetViewModel(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
