/*
 * Describes a license and a configuration that an earlier installation left behind. Each has flags
 * for whether it was detected and whether it is valid, plus a caption and info text; the license
 * also has a flag for whether it is usable.
 */
namespace Csc.Infrastructure.Setup
{
    /// <summary>
    /// What an earlier installation left on the machine.
    /// </summary>
    public class ExistingData
    {
        public ExistingLicense License { get; set; }

        public ExistingConfiguration Configuration { get; set; }
    }

    public class ExistingLicense
    {
        public bool IsDetected { get; set; }

        public bool IsUsable { get; set; }

        public bool IsValid { get; set; }

        public string Caption { get; set; }

        public string Info { get; set; }
    }

    public class ExistingConfiguration
    {
        public bool IsDetected { get; set; }

        public bool IsValid { get; set; }

        public string Caption { get; set; }

        public string Info { get; set; }
    }
}
