/*
 * Adapts the shared bootstrapper to this package: it supplies the package id, hides uninstall
 * options, registers a feature display name, builds the wizard view model and opens a named-pipe
 * channel for progress notifications. Details of an installed copy and the install folder are read
 * from a per-user registry key in both the 32-bit and 64-bit views, with engine variables and
 * defaults as fallbacks. When a run completes, it launches the installed application only if the
 * checks on status, mode, action, phase and display all pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Csc.Infrastructure;
using Csc.Infrastructure.Installation;
using Csc.Infrastructure.Services;
using Csc.Infrastructure.Setup;
using Csc.Infrastructure.Utililities;
using Install.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Install.VMSPackage
{
    public class VMSBootstrapperApplication : DvrBootstrapperApplication
    {
        protected override string PackageId
        {
            get { return "VMSPackage"; }
        }

        public override bool UninstallOptionsAvailable
        {
            get { return false; }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Maps the feature id to a bracketed engine string.
            KnownNames = new Dictionary<string, string>
            {
                { "VMS_Core", "[InstallFeaturesVMSName]" },
            };

            // Left empty, so no feature or package test types are registered here.
            KnownFeatureTests = new Dictionary<string, Type>
            {

            };

            KnownPackageTests = new Dictionary<string, Type>
            {

            };

            // A registry read failure is swallowed so initialization still completes; in that case
            // this call does not assign InstalledPackageInfo.
            try
            {
                InstalledPackageInfo = GetInstalledPackageInfo();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Installer will notify its clients through the <see cref="IProgressNotificationService"/> service.
        /// </summary>
        /// <remarks>
        /// This method creates the named pipe channel factory for the <see cref="IProgressNotificationService"/> service.
        /// </remarks>
        protected override ChannelFactory<IProgressNotificationService> GetChannelFactory()
        {
            // The relative service path is resolved against the root URI by standard Uri rules: if
            // the root lacks a trailing slash, its last segment is replaced rather than extended.
            var address = new Uri(new Uri(Constants.NetPipeRootUri), new Uri(Constants.ProgressNotificationService, UriKind.Relative));

            return new ChannelFactory<IProgressNotificationService>(new NetNamedPipeBinding(), new EndpointAddress(address));
        }

        protected override SetupWizardViewModel InitializeModel()
        {
            return new VMSSetupWizardViewModel(this);
        }

        protected override void OnCompleted(int status)
        {
            // Each check returns early; the application is launched only after a successful
            // install of the Apply phase that is not an uninstall and not silent.
            if (status != (int)ErrorStatus.Success) return;
            if ((int)Engine.NumericVariables["INSTALLMODE"] != (int)InstallMode.Install) return;
            if (Command.Action == LaunchAction.Uninstall) return;
            if (CompletedPhase != Phase.Apply) return;
            if (Command.Display == Display.None) return;

            LaunchTargetApplication();
        }

        /// <summary>
        /// Reads the destination folder from the registry.
        /// If it's not set the "INSTALLFOLDER" engine variable is used.
        /// If neither is the case default value is used.
        /// </summary>
        /// <returns>
        /// Absolute installation destination folder.
        /// </returns>
        public override string GetInstallFolder()
        {
            // Reads the registry view that matches the package platform so a 32-bit install is
            // found in the 32-bit view; an undefined platform uses the default view of the running
            // process.
            var platform = GetPlatform();
            var registryView = platform == Platform.X86
                ? RegistryView.Registry32
                : platform == Platform.X64
                    ? RegistryView.Registry64
                    : RegistryView.Default;
            var path = Misc.GetRegistryValue<string>(RegistryHive.CurrentUser, "SOFTWARE\\CYTETIX\\LuxRiot\\VMSClient", "InstallFolder", registryView);

            // INSTALLFOLDER is consulted only when the registry has no value, so a folder recorded
            // by an earlier install takes precedence over the wizard's value.
            if (String.IsNullOrEmpty(path) && Engine.StringVariables.Contains("INSTALLFOLDER"))
            {
                path = Engine.StringVariables["INSTALLFOLDER"];

                // expends environment variables if any
                path = Engine.FormatString(path);
            }

            if (String.IsNullOrEmpty(path))
            {
                // Last fallback is a manufacturer subfolder: a target folder T and manufacturer
                // name M give T\M.
                path = Path.Combine(GetTargetFolder(), GetManufacturer());
            }

            return path;
        }

        private PackageInfo GetInstalledPackageInfo()
        {
            // Looks in both registry views and adds x86 first, so that entry wins when neither
            // matches the current platform.
            var info = new List<PackageInfo>();

            var infoX86 = GetInstalledPackageInfo(RegistryView.Registry32);

            if (infoX86 != null) info.Add(infoX86);

            var infoX64 = GetInstalledPackageInfo(RegistryView.Registry64);
            
            if (infoX64 != null) info.Add(infoX64);

            // Example: only a 64-bit entry exists and the platform is X86, so the first lookup
            // finds nothing and the x64 entry is returned; with no entries at all the result is
            // null.
            return info.FirstOrDefault(x => x.Platform == GetPlatform())
                   ?? info.FirstOrDefault();
        }

        private static PackageInfo GetInstalledPackageInfo(RegistryView registryView)
        {
            // A missing or blank Edition means this view is treated as having no installed copy.
            var edition = Misc.GetRegistryValue<string>(RegistryHive.CurrentUser, "SOFTWARE\\CYTETIX\\LuxRiot\\VMSClient", "Edition", registryView);

            if (string.IsNullOrWhiteSpace(edition))
            {
                return null;
            }

            Version msiVersion;

            // An absent or unparseable Version becomes 0.0 instead of failing the lookup.
            if (!Version.TryParse(Misc.GetRegistryValue<string>(RegistryHive.CurrentUser, "SOFTWARE\\CYTETIX\\LuxRiot\\VMSClient", "Version", registryView), out msiVersion))
            {
                msiVersion = new Version();
            }

            // Platform comes from the view that was read, not from a stored value.
            return new PackageInfo
            {
                Id = Misc.GetRegistryValue<string>(RegistryHive.CurrentUser, "SOFTWARE\\CYTETIX\\LuxRiot\\VMSClient", "Id", registryView),
                MsiVersion = msiVersion,
                Platform = registryView == RegistryView.Registry32
                    ? Platform.X86
                    : registryView == RegistryView.Registry64
                        ? Platform.X64
                        : Platform.Undefined,
                PackageType = Misc.GetRegistryValue<string>(RegistryHive.CurrentUser, "SOFTWARE\\CYTETIX\\LuxRiot\\VMSClient", "PackageType", registryView),
                Edition = edition
            };
        }
    }
}
