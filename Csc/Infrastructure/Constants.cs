/*
 * Shared strings: a base address for local named pipes and a service name.
 */
namespace Csc.Infrastructure
{
    public static class Constants
    {
        public const string NetPipeRootUri = "net.pipe://localhost/";

        public const string ProgressNotificationService = "ProgressNotificationService";
    }
}
