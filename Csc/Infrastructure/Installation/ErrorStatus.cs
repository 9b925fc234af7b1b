/*
 * Status codes of an installation, where zero means success.
 */
namespace Csc.Infrastructure.Installation
{
    public enum ErrorStatus
    {
        Success = 0
    }
}
