namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Names a view file, together with the model and info passed to it.
    /// </summary>
    public class ViewResult
    {
        /// <summary>
        /// Путь к файлу вида
        /// </summary>
        public string ViewPath { get; set; }

        public string Info { get; set; }
        public object Model { get; set; }
    }
}
