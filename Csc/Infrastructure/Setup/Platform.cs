/*
 * Processor architecture of a package. Undefined is zero, the value left when parsing fails.
 */
namespace Csc.Infrastructure.Setup
{
    public enum Platform
    {
        Undefined,
        X86,
        X64
    }
}
