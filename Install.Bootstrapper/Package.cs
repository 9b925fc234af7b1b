using System;
using System.Collections.Generic;
using Install.Tests;

namespace Install.Bootstrapper
{
    /// <summary>
    /// A package of the bundle, with its MSI features.
    /// </summary>
    public class Package
    {
        public string Id { get; set; }

        public bool IsInstallable { get; set; }

        public IList<Feature> Features { get; set; }

        public Type TestListType { get; set; }

        /// <summary>
        /// The results of the package's tests; null until they have run.
        /// </summary>
        public IList<TestResult> Tests { get; set; }
    }
}
