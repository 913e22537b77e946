/*
 * Holds three application settings as strings: text file logging, SQL command timeout and maximum
 * cycle duration.
 */
namespace AlraNix.Agent.Service.ViewModels
{
    public class AppSettingsViewModel
    {
        public string TextFileLogging { get; set; }
        public string SqlCommandTimeout { get; set; }
        public string MaxCycleDuration { get; set; }
    }
}
