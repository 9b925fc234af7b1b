/*
 * Describes a setup package. Its Id and MsiVersion are compared with those of the installed
 * package to tell whether this is an upgrade.
 */
using System;

namespace Csc.Infrastructure.Setup
{
    public class PackageInfo
    {
        public string Id { get; set; }

        public Version MsiVersion { get; set; }

        public Platform Platform { get; set; }

        public string PackageType { get; set; }

        public string Edition { get; set; }

        public InstallMode InstallMode { get; set; }

        public bool HasLicense { get; set; }
    }
}
