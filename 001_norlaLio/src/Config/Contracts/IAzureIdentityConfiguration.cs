namespace norlaLio.Config.Contracts
{
    /// <summary>
    /// Tenant, client id and secret identifying the app registration in Azure.
    /// </summary>
    public interface IAzureIdentityConfiguration
    {
        string TenantId { get; set; }
        string ClientId { get; set; }
        string ClientSecret { get; set; }

        /// <summary>
        /// Graph address when set, else the SDK's default https://graph.microsoft.com/v1.0.
        /// </summary>
        string GraphBaseUrl { get; set; }
    }
}
