namespace AldaNex.Enterprise.IdentityModel.ServiceModel
{
    /// <summary>
    /// An issued token and the relying party address it is to be posted to.
    /// </summary>
    public class WebSecurityTokenResponse
    {
        public string ReplyToAddress { get; set; }

        public string Token { get; set; }
    }
}
