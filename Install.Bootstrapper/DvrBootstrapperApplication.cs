using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Csc.Infrastructure.Services;
using Csc.Infrastructure.Setup;
using Csc.Infrastructure.Utililities;
using Csc.Localization;
using Install.Bootstrapper.SetupWizard;
using Install.Tests;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    /// <summary>
    /// Base of the packages' bootstrapper applications: it reads the bundle's packages, runs the setup wizard, answers
    /// the engine from the choices made in it and quits with the wizard's status.
    /// </summary>
    public abstract class DvrBootstrapperApplication : BootstrapperApplication
    {
        #region Constants and Fields

        /// <summary>
        /// msidbFeatureAttributesUIDisallowAbsent: the feature can't be removed.
        /// </summary>
        private const int DisallowAbsentAttribute = 16;

        private static readonly XNamespace DataNamespace =
            "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private bool _isCancelRequested;
        private IProgressNotificationService _progressNotificationService;

        #endregion

        #region Public Properties

        public long BytesRequired
        {
            get { return InstallableFeatures.Where(x => x.PlannedState == FeatureState.Local).Sum(x => x.Size); }
        }

        public Phase CompletedPhase { get; private set; }

        public virtual bool CrossOemUpgradeAllowed
        {
            get { return false; }
        }

        public Phase CurrentPhase { get; private set; }

        public ExistingData ExistingData { get; protected set; }

        public PackageInfo InstalledPackageInfo { get; protected set; }

        /// <summary>
        /// True when an older version of this package is installed.
        /// </summary>
        public bool IsUpgrade
        {
            get
            {
                return InstalledPackageInfo != null && InstalledPackageInfo.Id == PackageInfo.Id &&
                       InstalledPackageInfo.MsiVersion < PackageInfo.MsiVersion;
            }
        }

        /// <summary>
        /// The languages that the setup's strings exist in: the neutral one and those of the satellite assemblies.
        /// </summary>
        public IEnumerable<int> Lcids
        {
            get
            {
                var directory = ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly());
                return new[] { CultureInfo.GetCultureInfo("en") }
                    .Concat(CultureInfo.GetCultures(CultureTypes.AllCultures)
                                       .Where(x => x.Name != "" && Directory.Exists(Path.Combine(directory, x.Name)) &&
                                                   Directory.GetFiles(Path.Combine(directory, x.Name), "*.resources.dll").Any()))
                    .Select(x => x.LCID).Distinct();
            }
        }

        public long MinimumBytesRequired
        {
            get { return InstallableFeatures.Where(x => !x.IsEditable).Sum(x => x.Size); }
        }

        public PackageInfo PackageInfo { get; private set; }

        public IList<Package> Packages { get; private set; }

        public virtual bool UninstallOptionsAvailable
        {
            get { return true; }
        }

        /// <summary>
        /// The <c>NAME=value</c> pairs of the command line whose values are numbers.
        /// </summary>
        public Dictionary<string, long> Variables { get; private set; }

        #endregion

        #region Properties

        protected Dictionary<string, Type> KnownFeatureTests { get; set; } = new Dictionary<string, Type>();

        /// <summary>
        /// The names shown for features, by feature id; a feature without one shows its title.
        /// </summary>
        protected Dictionary<string, string> KnownNames { get; set; } = new Dictionary<string, string>();

        protected Dictionary<string, Type> KnownPackageTests { get; set; } = new Dictionary<string, Type>();

        protected abstract string PackageId { get; }

        private IEnumerable<Feature> InstallableFeatures
        {
            get { return Packages.Where(x => x.IsInstallable).SelectMany(x => x.Features); }
        }

        #endregion

        #region Public Events

        public event EventHandler<InstallProgressEventArgs> InstallProgress;

        #endregion

        #region Public Methods and Operators

        public string GetManufacturer()
        {
            return Engine.StringVariables["WixBundleManufacturer"];
        }

        public virtual string GetInstallFolder()
        {
            return Path.Combine(GetTargetFolder(), GetManufacturer());
        }

        public int GetInstallLocale()
        {
            return GetLocale("INSTALLLOCALE");
        }

        public Platform GetPlatform()
        {
            return PackageInfo.Platform;
        }

        public int GetProductLocale()
        {
            return GetLocale("LOCALE");
        }

        public string GetTargetFolder()
        {
            return Engine.StringVariables[GetPlatform() == Platform.X64 ? "ProgramFiles64Folder" : "ProgramFilesFolder"];
        }

        /// <summary>
        /// Reloads, for the current UI culture, the strings that <see cref="LocalizationExtensions.ToUi"/> resolves:
        /// those of the assemblies from this one down to the package's, the package's winning.
        /// </summary>
        public void RefreshStrings()
        {
            var assemblies = new List<Assembly>();
            for (var type = GetType(); type != typeof(BootstrapperApplication); type = type.BaseType)
                assemblies.Insert(0, type.Assembly);

            LocalizationExtensions.LoadStrings(
                CultureInfo.CurrentUICulture,
                assemblies.Distinct()
                    .SelectMany(a => a.GetManifestResourceNames()
                                      .Where(x => x.EndsWith(".resources"))
                                      .Select(x => new ResourceManager(x.Substring(0, x.Length - ".resources".Length), a)))
                    .ToArray());
        }

        /// <summary>
        /// The next progress callback of the engine answers with a cancel.
        /// </summary>
        public void RequestCancel()
        {
            _isCancelRequested = true;
        }

        public IList<TestResult> RunTests(Type testListType)
        {
            return testListType == null
                ? new List<TestResult>()
                : ((ITestList)Activator.CreateInstance(testListType)).Run();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The factory of the channel that the progress of the install is sent to clients through; null sends nothing.
        /// </summary>
        protected virtual ChannelFactory<IProgressNotificationService> GetChannelFactory()
        {
            return null;
        }

        protected abstract SetupWizardViewModel InitializeModel();

        /// <summary>
        /// Starts the program that the bundle's <c>LaunchTarget</c> variable names, when that file exists.
        /// </summary>
        protected void LaunchTargetApplication()
        {
            if (!Engine.StringVariables.Contains("LaunchTarget"))
                return;

            var target = Engine.FormatString(Engine.StringVariables["LaunchTarget"]);
            if (File.Exists(target))
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = false });
        }

        protected override void OnApplyBegin(ApplyBeginEventArgs args)
        {
            CurrentPhase = Phase.Apply;
            _isCancelRequested = false;
            base.OnApplyBegin(args);
        }

        /// <summary>
        /// When the machine has to be restarted, asks whether to restart now and answers the engine so.
        /// </summary>
        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            CompletedPhase = Phase.Apply;
            if (args.Restart == ApplyRestart.RestartRequired)
            {
                var restart = new RestartRequiredEventArgs();
                OnRestartRequired(restart);
                if (restart.Restart)
                    args.Result = Result.Restart;
            }

            base.OnApplyComplete(args);
        }

        protected virtual void OnCompleted(int status)
        {
        }

        protected override void OnDetectBegin(DetectBeginEventArgs args)
        {
            CurrentPhase = Phase.Detect;
            base.OnDetectBegin(args);
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            CompletedPhase = Phase.Detect;
            base.OnDetectComplete(args);
        }

        /// <summary>
        /// An installed bundle plans its features as they are; a new install plans them all local.
        /// </summary>
        protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
        {
            var feature = FindFeature(args.PackageId, args.FeatureId);
            if (feature != null && Engine.NumericVariables["WixBundleInstalled"] != 0)
                feature.PlannedState = args.State;

            base.OnDetectMsiFeature(args);
        }

        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            base.OnExecuteProgress(args);
            AnswerCancel(args);
        }

        /// <summary>
        /// Reads the bundle's description of this package from the engine's variables.
        /// </summary>
        protected virtual void OnInitialize()
        {
            Platform platform;
            Enum.TryParse(Engine.StringVariables["PLATFORM"], true, out platform);
            PackageInfo = new PackageInfo
            {
                Id = PackageId,
                MsiVersion = Engine.VersionVariables["WixBundleVersion"],
                Platform = platform,
                PackageType = Engine.StringVariables["PACKAGETYPE"],
                Edition = Engine.StringVariables["EDITION"],
                InstallMode = (InstallMode)Engine.NumericVariables["INSTALLMODE"],
                HasLicense = Engine.NumericVariables["HASLICENSE"] != 0
            };

            Variables = new Dictionary<string, long>();
            foreach (var pair in (Command.CommandLine ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                                                             .Select(x => x.Split(new[] { '=' }, 2)))
            {
                long value;
                if (pair.Length == 2 && long.TryParse(pair[1], out value))
                    Variables[pair[0]] = value;
            }

            RefreshStrings();
        }

        protected override void OnPlanBegin(PlanBeginEventArgs args)
        {
            CurrentPhase = Phase.Plan;
            base.OnPlanBegin(args);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            CompletedPhase = Phase.Plan;
            base.OnPlanComplete(args);
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
        {
            var feature = FindFeature(args.PackageId, args.FeatureId);
            if (feature != null)
                args.State = Command.Action == LaunchAction.Uninstall ? FeatureState.Absent : feature.PlannedState;

            base.OnPlanMsiFeature(args);
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            if (Packages.Any(x => x.IsInstallable && x.Id == args.PackageId))
                args.State = Command.Action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.Present;

            base.OnPlanPackageBegin(args);
        }

        protected override void OnProgress(ProgressEventArgs args)
        {
            base.OnProgress(args);

            var handler = InstallProgress;
            if (handler != null)
                handler(this, new InstallProgressEventArgs(args.OverallPercentage));

            NotifyProgress(args.OverallPercentage);
            AnswerCancel(args);
        }

        /// <summary>
        /// Runs the setup: builds the wizard, detects what is installed, waits until the wizard closes and quits
        /// with its status.
        /// </summary>
        protected override void Run()
        {
            OnInitialize();
            Packages = LoadPackages();

            var model = Command.Display == Display.None ? RunSilently() : RunWithWindow();
            var status = (int)model.Status;
            OnCompleted(status);
            Engine.Quit(status);
        }

        /// <summary>
        /// With no window, the engine's callbacks run the wizard on the engine's thread.
        /// </summary>
        private SetupWizardViewModel RunSilently()
        {
            var model = InitializeModel();
            model.IsAutoForward = true;
            using (var closed = new ManualResetEventSlim())
            {
                model.Closed += (sender, e) => closed.Set();
                Engine.Detect();
                closed.Wait();
            }

            return model;
        }

        /// <summary>
        /// The wizard lives on this thread, which the engine's callbacks are sent to, and the window's message loop
        /// waits for it to close.
        /// </summary>
        private SetupWizardViewModel RunWithWindow()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var model = InitializeModel();
            model.IsAutoForward = Command.Display == Display.Passive;
            using (var form = new SetupWizardForm(model))
            {
                Engine.Detect();
                Application.Run(form);
            }

            return model;
        }

        private void AnswerCancel(ResultEventArgs args)
        {
            if (_isCancelRequested)
                args.Result = Result.Cancel;
        }

        private Feature FindFeature(string packageId, string featureId)
        {
            return Packages.Where(x => x.Id == packageId).SelectMany(x => x.Features).FirstOrDefault(x => x.Id == featureId);
        }

        /// <summary>
        /// The variable's language; without it, the listed language that the UI culture is or falls under, else the
        /// first listed.
        /// </summary>
        private int GetLocale(string variableName)
        {
            if (Engine.NumericVariables.Contains(variableName))
                return (int)Engine.NumericVariables[variableName];

            var lcids = Lcids.ToList();
            for (var culture = CultureInfo.CurrentUICulture; culture.Name != ""; culture = culture.Parent)
                if (lcids.Contains(culture.LCID))
                    return culture.LCID;
            return lcids.First();
        }

        /// <summary>
        /// Reads the bundle's packages and their features from the data file that the engine leaves beside this
        /// assembly.
        /// </summary>
        private IList<Package> LoadPackages()
        {
            var data = XDocument.Load(Path.Combine(ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly()),
                                                   "BootstrapperApplicationData.xml"));
            return data.Root.Elements(DataNamespace + "WixPackageProperties").Select(p => (string)p.Attribute("Package"))
                .Select(id => new Package
                {
                    Id = id,
                    IsInstallable = id == PackageId,
                    TestListType = KnownPackageTests.TryGetValue(id, out var packageTests) ? packageTests : null,
                    Features = data.Root.Elements(DataNamespace + "WixPackageFeatureInfo")
                        .Where(f => (string)f.Attribute("Package") == id)
                        .Select(f => new Feature
                        {
                            Id = (string)f.Attribute("Feature"),
                            Name = KnownNames.TryGetValue((string)f.Attribute("Feature"), out var name)
                                ? name
                                : (string)f.Attribute("Title"),
                            Size = (long)f.Attribute("Size"),
                            IsVisible = (int)f.Attribute("Display") != 0,
                            IsEditable = ((int)f.Attribute("Attributes") & DisallowAbsentAttribute) == 0,
                            PlannedState = FeatureState.Local,
                            TestListType = KnownFeatureTests.TryGetValue((string)f.Attribute("Feature"), out var featureTests)
                                ? featureTests
                                : null
                        })
                        .ToList()
                })
                .ToList();
        }

        private void NotifyProgress(int percentage)
        {
            try
            {
                if (_progressNotificationService == null)
                {
                    var factory = GetChannelFactory();
                    if (factory == null)
                        return;

                    _progressNotificationService = factory.CreateChannel();
                }

                _progressNotificationService.NotifyProgress(percentage);
            }
            catch (Exception)
            {
                // No client listens: the usual case.
                _progressNotificationService = null;
            }
        }

        #endregion
    }
}
