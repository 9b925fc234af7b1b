/*
 * The modes an installation runs in: Install is zero and TakeOver is one.
 */
namespace Csc.Infrastructure.Setup
{
    public enum InstallMode
    {
        Install,
        TakeOver
    }
}
