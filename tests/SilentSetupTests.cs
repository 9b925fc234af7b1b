/*
 * Runs the setup without a window through Setup.Start, then checks the variables, planned action,
 * exit code and registration file that each run leaves. The constructor and Dispose both call
 * Setup.Reset, so each test starts and ends with no registration file and no package key. Tests
 * that need an earlier install make one themselves, by a first quiet run or by
 * RecordInstalledPackage. PackageApplication and FailingTests let a test choose the detected data
 * and a failing package test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Csc.Infrastructure.Setup;
using Install.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

namespace Install.Tests.Unit
{
    public class SilentSetupTests : IDisposable
    {
        public SilentSetupTests()
        {
            // Tests share one registration file and one registry key, and the assembly turns off
            // parallel runs, so this reset keeps one test's install from turning the next run into
            // a modify.
            Setup.Reset();
        }

        public void Dispose()
        {
            Setup.Reset();
        }

        [Fact]
        public void SilentInstallWritesTheChoicesAndPlansTheCoreLocal()
        {
            var setup = Setup.Start("/quiet");

            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal(Path.Combine(setup["ProgramFiles64Folder"], "VMS"), setup["INSTALLFOLDER"]);
            Assert.Equal(setup["INSTALLLOCALE"], setup["LOCALE"]);
            Assert.Equal("0", setup["KEEPLICENSE"]);
            Assert.Equal("0", setup["KEEPCONFIGURATION"]);
            // This front end never sets IGNORELICENSE, unlike the package front end below, which
            // writes it as 1.
            Assert.False(setup.Application.Engine.StringVariables.Contains("IGNORELICENSE"));
            // The registration file ends with exactly this one line, which names the package, the
            // core feature and Local.
            Assert.Equal(new[] { "VMSPackage/VMS_Core=Local" }, File.ReadAllLines(Setup.RegistrationFile));
        }

        [Fact]
        public void InstallFolderComesFromTheRegistryBeforeTheVariable()
        {
            // The bracketed [ProgramFilesFolder] in the command-line value is expanded against the
            // engine variable of that name.
            var setup = Setup.Start("/quiet", "INSTALLFOLDER=[ProgramFilesFolder]/Custom");
            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal(setup["ProgramFilesFolder"] + "/Custom", setup["INSTALLFOLDER"]);

            Setup.Reset();
            // A 200-character folder stored in the package key wins over the command-line value,
            // and the length check shows that the stored value arrives whole.
            var longFolder = "/opt/" + new string('v', 200);
            using (var key = Registry.CurrentUser.CreateSubKey(Setup.PackageKey))
                key.SetValue("InstallFolder", longFolder);
            setup = Setup.Start("/quiet", "INSTALLFOLDER=/elsewhere");
            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal(longFolder, setup["INSTALLFOLDER"]);
        }

        [Fact]
        public void BaseFlushValuesWritesTheExistingDataChoicesAndTheCommandLineStartsServices()
        {
            // With no DetectedData, the package front end writes 1 for both ignore flags and 0 for
            // STARTSERVICES unless the command line sets it.
            var setup = Setup.Start(new PackageApplication(), "/quiet");
            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal("1", setup["IGNORELICENSE"]);
            Assert.Equal("1", setup["IGNORECONFIGURATION"]);
            Assert.Equal("0", setup["STARTSERVICES"]);

            setup = Setup.Start(new PackageApplication(), "/quiet", "STARTSERVICES=1");
            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal("1", setup["STARTSERVICES"]);
        }

        [Fact]
        public void SecondRunModifiesAndUninstallRemoves()
        {
            // The first quiet run installs and leaves the registration file, so the second run is
            // planned as Modify.
            Assert.Equal(0, Setup.Start("/quiet").WaitForExit());

            var setup = Setup.Start("/quiet");
            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal(LaunchAction.Modify, setup.Engine.PlannedAction);
            Assert.True(File.Exists(Setup.RegistrationFile));

            setup = Setup.Start("/quiet", "/uninstall");
            Assert.Equal(0, setup.WaitForExit());
            Assert.Equal(LaunchAction.Uninstall, setup.Engine.PlannedAction);
            Assert.False(File.Exists(Setup.RegistrationFile));
        }

        [Fact]
        public void UninstallWithNothingInstalledFails()
        {
            // After the constructor's reset nothing is installed, so the uninstall run ends with a
            // non-zero code.
            Assert.Equal(1614, Setup.Start("/quiet", "/uninstall").WaitForExit());
        }

        [Fact]
        public void OlderInstalledVersionIsUpgraded()
        {
            var application = RunOverInstalled("0.9.0.0", "Standard", "Client");

            Assert.Equal(0, application.Item2);
            Assert.Equal(WizardFlow.Upgrade, application.Item1.Model.WizardFlow);
            Assert.True(File.Exists(Setup.RegistrationFile));
        }

        /// <summary>
        /// Each row changes one field from the upgradable case: a newer or equal version, another
        /// edition, or another package type. Each row is refused with the same exit code and its
        /// own message, and no registration file is written.
        /// </summary>
        [Theory]
        [InlineData("2.0.0.0", "Standard", "Client", "A newer version of the product is already installed.")]
        [InlineData("1.0.0.0", "Standard", "Client", "This version of the product is already installed.")]
        [InlineData("0.9.0.0", "Premium", "Client", "The product of another OEM (Premium) is already installed.")]
        [InlineData("0.9.0.0", "Standard", "Server", "Another edition of the product is already installed.")]
        public void IncompatibleInstalledPackageIsRefused(string version, string edition, string packageType, string message)
        {
            var application = RunOverInstalled(version, edition, packageType);

            Assert.Equal(1638, application.Item2);
            Assert.Equal(message, application.Item1.Model.ErrorMessage);
            Assert.False(File.Exists(Setup.RegistrationFile));
        }

        [Fact]
        public void TakeOverWithoutExistingDataFails()
        {
            Assert.Equal(13, Setup.Start("/quiet", "INSTALLMODE=1").WaitForExit());
        }

        [Fact]
        public void FailedPackageTestStopsTheInstall()
        {
            // FailingTests is registered under the package id through KnownPackageTests, so its
            // failed result stops the run and its message becomes the model's error.
            var application = new PackageApplication { PackageTests = typeof(FailingTests) };

            Assert.Equal(1603, Setup.Start(application, "/quiet").WaitForExit());
            Assert.Equal(FailingTests.Message, application.Model.ErrorMessage);
            Assert.False(File.Exists(Setup.RegistrationFile));
        }

        /// <summary>
        /// Writes the installed-package registry values first, then runs a quiet setup over them
        /// and returns the front end with the exit code.
        /// </summary>
        private static Tuple<ObservedVmsApplication, int> RunOverInstalled(string version, string edition, string packageType)
        {
            Setup.RecordInstalledPackage(version, edition, packageType);
            var application = new ObservedVmsApplication();
            return Tuple.Create(application, Setup.Start(application, "/quiet").WaitForExit());
        }
    }

    /// <summary>
    /// A package front end that keeps the base's choices and can name the package's tests.
    /// </summary>
    public class PackageApplication : DvrBootstrapperApplication, IObservedApplication
    {
        public SetupWizardViewModel Model { get; private set; }

        public Type PackageTests { get; set; }

        /// <summary>
        /// The license and configuration that the package's own detection would hand in.
        /// </summary>
        public ExistingData DetectedData { get; set; }

        protected override string PackageId
        {
            get { return "VMSPackage"; }
        }

        /// <summary>
        /// Assigns after the base initialization. KnownPackageTests is replaced only when
        /// PackageTests is set, while ExistingData is always replaced by DetectedData, null
        /// included.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            if (PackageTests != null)
                KnownPackageTests = new Dictionary<string, Type> { { PackageId, PackageTests } };
            ExistingData = DetectedData;
        }

        /// <summary>
        /// Moves the UI synchronization context to this run's thread before the wizard is built,
        /// then keeps the wizard for the tests to read.
        /// </summary>
        protected override SetupWizardViewModel InitializeModel()
        {
            ObservedVmsApplication.SendThroughThisThread();
            return Model = new PackageWizard(this);
        }

        private class PackageWizard : SetupWizardViewModel
        {
            public PackageWizard(DvrBootstrapperApplication ba)
                : base(ba)
            {
            }
        }
    }

    public class FailingTests : ITestList
    {
        public const string Message = "The disk is full.";

        /// <summary>
        /// Returns one failed result carrying Message, whatever the package state.
        /// </summary>
        public IList<TestResult> Run()
        {
            return new[] { new TestResult { Passed = false, Message = Message } };
        }
    }
}
