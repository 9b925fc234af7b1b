using System;
using System.Collections.Generic;
using Install.Tests;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    /// <summary>
    /// An MSI feature of a package and the state planned for it.
    /// </summary>
    public class Feature
    {
        public string Id { get; set; }

        /// <summary>
        /// The name shown, which may hold <c>[Token]</c>s.
        /// </summary>
        public string Name { get; set; }

        public long Size { get; set; }

        public bool IsVisible { get; set; }

        public bool IsEditable { get; set; }

        public FeatureState PlannedState { get; set; }

        public Type TestListType { get; set; }

        public IList<TestResult> Tests { get; set; }
    }

    public class FeatureEventArgs : EventArgs
    {
        public FeatureEventArgs(Feature feature)
        {
            Feature = feature;
        }

        public Feature Feature { get; private set; }
    }
}
