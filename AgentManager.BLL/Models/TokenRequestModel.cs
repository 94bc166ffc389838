namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Body sent to the token server; the property names are the field names it receives.
    /// </summary>
    public class TokenRequestModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ClientSecret { get; set; }
        public string ClientName { get; set; }
        public string ApiName { get; set; }
    }

    /// <summary>
    /// Answer of the token server.
    /// </summary>
    public class TokenResponseModel
    {
        public string token { get; set; }
    }
}
