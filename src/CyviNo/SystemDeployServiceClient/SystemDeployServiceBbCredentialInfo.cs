namespace CyviNo.SystemDeployServiceClient
{
    /// <summary>
    /// Data contract that ISystemDeployService returns; nothing reads its members.
    /// </summary>
    public class SystemDeployServiceBbCredentialInfo
    {
    }
}
