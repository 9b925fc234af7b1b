/*
 * Accepts port numbers 1 through 65535; zero and negative numbers fail.
 */
namespace Csc.Infrastructure.Validation
{
    public static class ValidationHelpers
    {
        public static bool IsValidPort(int port)
        {
            return port > 0 && port <= 65535;
        }
    }
}
