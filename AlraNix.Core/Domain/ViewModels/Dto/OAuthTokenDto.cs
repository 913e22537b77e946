/*
 * Holds an OAuth token response under snake_case property names.
 */
namespace AlraNix.Domain.ViewModels.Dto
{
    public class OAuthTokenDto
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
        public long expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public string default_email { get; set; }
        /// <summary>
        /// An alias that reads and writes the same value as default_email.
        /// </summary>
        public string email { get { return default_email; } set { default_email = value; } }
    }
}
