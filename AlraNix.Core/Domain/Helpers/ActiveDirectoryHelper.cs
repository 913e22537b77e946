using AlraNix.Domain.ADsync;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Вспомогательный класс для работы с ACTIVE DIRECTORY
    /// </summary>
    public class ActiveDirectoryHelper
    {
        /// <summary>
        /// Возвращает DirectoryEntry по предоставленным данным
        /// </summary>
        public static DirectoryEntry GetDirectoryEntry(string searchPath, ADSyncProfile profile)
        {
            var adss = new DirectoryEntry(searchPath);
            // The profile's user name and password are applied only when a user name is given;
            // otherwise Username and Password stay as the constructor left them.
            if (!string.IsNullOrEmpty(profile.SyncUserName))
            {
                adss.Username = profile.SyncUserName;
                adss.Password = profile.SyncPassword;
            }
            if (profile.UseSSL)
            {
                adss.UseSSL = profile.UseSSL;
            }

            return adss;
        }

        /// <summary>
        /// Валидация доменных логина и пароля
        /// </summary>
        public static bool ValidateCredentials(string domainPath, ADSyncProfile profile, string login, string password)
        {
            try
            {
                var de = GetDirectoryEntry($"LDAP://{domainPath}", profile);

                if (profile.UseSSL)
                {
                    de.UseSSL = profile.UseSSL;
                }

                // Any exception, including one raised while building the entry, falls through to
                // the false below, so a failed connection returns the same result as wrong
                // credentials.
                return de.ValidateCredentials(domainPath, profile, login, password);
            }
            catch { }

            return false;
        }
    }
}
