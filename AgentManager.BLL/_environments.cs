using System.Configuration;

namespace AgentManager.BLL
{
    /// <summary>
    /// Connection settings for the remote services. The setters are private, so values can only
    /// change inside this class. Each server address comes from the appSettings key of its own name
    /// when that key is set.
    /// </summary>
    public static class _environments
    {
        public static string ServerDirectoryRestUriPath { get; private set; } = Setting(nameof(ServerDirectoryRestUriPath), "https://directory.example/Directory_Rest/api/v3");
        
        public static string ServerOpenBussinesUriPath { get; private set; } = Setting(nameof(ServerOpenBussinesUriPath), "https://webapi.example");

        public static string ServerToken_UriPath { get; private set; } = Setting(nameof(ServerToken_UriPath), "https://identity.example/api/Token");

        /// <summary>
        /// These credentials feed the token endpoint above and are shared by every caller of this
        /// class.
        /// </summary>
        public static string ServerToken_Username { get; private set; } = "<USERNAME>";
        public static string ServerToken_Password { get; private set; } = "<PASSWORD>";
        public static string ServerToken_ClientSecret { get; private set; } = "<CLIENT_SECRET>";
        public static string ServerToken_ClientName { get; private set; } = "<CLIENT_NAME>";
        public static string ServerToken_ApiName { get; private set; } = "<API_NAME>";

        private static string Setting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
