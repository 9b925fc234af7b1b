namespace Csc.Infrastructure.Setup
{
    /// <summary>
    /// Exit codes of a setup run, numbered as Windows numbers its system errors.
    /// </summary>
    public enum MsiExitCode
    {
        ERROR_INVALID_DATA = 13,
        ERROR_INSTALL_USEREXIT = 1602,
        ERROR_INSTALL_FAILURE = 1603,
        ERROR_PRODUCT_UNINSTALLED = 1614,
        ERROR_INSTALL_PLATFORM_UNSUPPORTED = 1633,
        ERROR_PRODUCT_VERSION = 1638
    }
}
