namespace AgentManager.BLL
{
    /// <summary>
    /// Connection settings for the remote services. The setters are private, so values can only
    /// change inside this class.
    /// </summary>
    public static class _environments
    {
        public static string ServerDirectoryRestUriPath { get; private set; } = "https://directory.example/Directory_Rest/api/v3";
        
        public static string ServerOpenBussinesUriPath { get; private set; } = "https://webapi.example";

        public static string ServerToken_UriPath { get; private set; } = "https://identity.example/api/Token";

        /// <summary>
        /// These credentials feed the token endpoint above and are shared by every caller of this
        /// class.
        /// </summary>
        public static string ServerToken_Username { get; private set; } = "<USERNAME>";
        public static string ServerToken_Password { get; private set; } = "<PASSWORD>";
        public static string ServerToken_ClientSecret { get; private set; } = "<CLIENT_SECRET>";
        public static string ServerToken_ClientName { get; private set; } = "<CLIENT_NAME>";
        public static string ServerToken_ApiName { get; private set; } = "<API_NAME>";
    }
}
