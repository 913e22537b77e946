/*
 * Reads a setting by key from either the database or the configuration, as a string or as a
 * requested type TProperty.
 */
namespace AlraNix.Domain.Services
{
    public interface ISettingsService
    {
        string GetFromDatabase(string key);

        TProperty GetFromDatabase<TProperty>(string key);

        string GetFromConfiguration(string key);

        TProperty GetFromConfiguration<TProperty>(string key);
    }
}
