/*
 * Holds the operating system name strings "Windows" and "Linux".
 */
using CVVSWrapperLibManaged;
namespace AmazonSDKWrapper
{
    public static class OSType
    {
        public static string Windows = "Windows";
        public static string Linux   = "Linux";
    }
}
