using System;
using System.Net;

namespace CVVSWrapperLibManaged
{
    public static class CVVSWrapperUtils
    {
        /// <summary>
        /// Sets ServicePointManager.SecurityProtocol from the setting (a SecurityProtocolType name or number) when it is present.
        /// </summary>
        public static void SetSecurityProtocol(string registryKeyName)
        {
            SecurityProtocolType protocol;
            if (Enum.TryParse(new CVPIWrapper().getRegistryValue(registryKeyName, ""), true, out protocol))
                ServicePointManager.SecurityProtocol = protocol;
        }
    }

    /// <summary>
    /// The database services that ConnectCloudService takes, valued like CloudInfoCloudType.
    /// </summary>
    public enum VMAwsDiscoveryCloudService
    {
        AWSRDS = 1,
        AWSDynamoDB,
        AWSDocDB,
        AWSRedshift
    }
}
