using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Burn;
using Install.Bootstrapper;
using Install.VMSPackage;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Install.Tests.Unit
{
    /// <summary>
    /// One run of the setup, started as the stand-in engine's Main starts it.
    /// </summary>
    public class Setup
    {
        public static readonly string RegistrationFile = Path.Combine(Path.GetTempPath(), "setup-tests.registration");

        public BurnEngine Engine { get; private set; }

        public BootstrapperApplication Application { get; private set; }

        /// <summary>
        /// The key that VMSBootstrapperApplication reads the installed package from.
        /// </summary>
        public static string PackageKey
        {
            get
            {
                var method = typeof(VMSBootstrapperApplication).GetMethod("GetInstallFolder");
                var il = method.GetMethodBody().GetILAsByteArray();
                for (var i = 0; i < il.Length - 4; i++)
                    if (il[i] == 0x72 && (BitConverter.ToInt32(il, i + 1) >> 24) == 0x70)
                    {
                        var text = method.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
                        if (text.StartsWith("SOFTWARE"))
                            return text;
                    }

                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Starts the program through the factory that the engine's configuration names.
        /// </summary>
        public static Setup Start(params string[] args)
        {
            var setup = new Setup();
            var command = BurnEngine.ParseCommand(args);
            setup.Engine = new BurnEngine(AppDomain.CurrentDomain.BaseDirectory, RegistrationFile, command);
            setup.Application = (BootstrapperApplication)new BootstrapperApplicationFactory().Create(setup.Engine, ref command);
            setup.Engine.Application = setup.Application;
            setup.Engine.Application.OnStartup();
            return setup;
        }

        /// <summary>
        /// Starts the given application as the factory would.
        /// </summary>
        public static Setup Start(BootstrapperApplication application, params string[] args)
        {
            var setup = new Setup { Application = application };
            var command = BurnEngine.ParseCommand(args);
            setup.Engine = new BurnEngine(AppDomain.CurrentDomain.BaseDirectory, RegistrationFile, command);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(BootstrapperApplication).GetField("engine", flags).SetValue(application,
                Activator.CreateInstance(typeof(Engine), flags, null, new object[] { setup.Engine }, null));
            typeof(BootstrapperApplication).GetField("command", flags).SetValue(application, command);
            setup.Engine.Application = application;
            setup.Engine.Application.OnStartup();
            return setup;
        }

        /// <summary>
        /// Records in the registry, as an earlier install of the package does, that the package is installed.
        /// </summary>
        public static void RecordInstalledPackage(string version, string edition, string packageType)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(PackageKey))
            {
                key.SetValue("Id", "VMSPackage");
                key.SetValue("Version", version);
                key.SetValue("Edition", edition);
                key.SetValue("PackageType", packageType);
            }
        }

        public static void Reset()
        {
            File.Delete(RegistrationFile);
            Registry.CurrentUser.DeleteSubKeyTree(PackageKey, false);
        }

        public int WaitForExit()
        {
            Assert.True(Engine.Quitted.Wait(TimeSpan.FromSeconds(20)), "the setup did not quit");
            return Engine.ExitCode;
        }

        public string this[string variable]
        {
            get { return Application.Engine.StringVariables[variable]; }
        }
    }

    /// <summary>
    /// The VMS front end, with the wizard it builds kept for the tests to read.
    /// </summary>
    public class ObservedVmsApplication : VMSBootstrapperApplication, IObservedApplication
    {
        public SetupWizardViewModel Model { get; private set; }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext sends through one control, made on the first UI thread of the
        /// process; each run here has a UI thread of its own, as each run of the program has.
        /// </summary>
        public static void SendThroughThisThread()
        {
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext)
            {
                var control = new Control();
                control.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)
                                                          .SetValue(null, control);
            }
        }

        protected override SetupWizardViewModel InitializeModel()
        {
            SendThroughThisThread();
            return Model = base.InitializeModel();
        }
    }

    /// <summary>
    /// A front end that keeps the wizard it builds.
    /// </summary>
    public interface IObservedApplication
    {
        SetupWizardViewModel Model { get; }
    }
}
