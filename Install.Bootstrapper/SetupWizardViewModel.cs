/*
 * Drives a setup wizard on top of a WiX bootstrapper. It reads engine variables and detected
 * existing data from the bootstrapper application, picks a wizard flow (install, existing-data
 * install, upgrade, modify, uninstall, or a single error step) and builds that flow's steps.
 * Engine callbacks reach the view model through the nested SynchronizedWixHandler, which passes
 * them through the synchronization context it captured when created; phase, progress, files-in-use
 * and restart handlers run there. Detect completion may switch the flow. Entering an Installing or
 * Uninstalling step calls PlanAndApply, which writes the user's choices to engine variables and
 * starts Plan; a successful Plan starts Apply, and a successful Apply moves the wizard on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Csc.Controls;
using Csc.Forms;
using Csc.Infrastructure.Bindings;
using Csc.Infrastructure.Bindings.Commands;
using Csc.Infrastructure.Setup;
using Csc.Infrastructure.Utililities;
using Csc.Infrastructure.Validation;
using Csc.Localization;
using Csc.Properties;
using Csc.Views.Wizards;
using Install.Bootstrapper.SetupWizard;
using Install.Tests;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Platform = Csc.Infrastructure.Setup.Platform;
using static Install.Bootstrapper.Properties.Resources;
namespace Install.Bootstrapper
{
    /// <summary>
    /// Assigning a different WizardFlow stops the wizard, rebuilds _steps through
    /// InitializeWizardFlow and starts it again. The flow can therefore change during construction
    /// and later, from phase callbacks or step errors. The constructor is protected, so only a
    /// subclass can be created, and the virtual members (port check, license check, existing data,
    /// messages) are where subclasses change behavior.
    /// </summary>
    public class SetupWizardViewModel : WizardViewModelBase
    {
        #region Constants and Fields

        /// <summary>
        /// Bootstrapper application whose package, existing-data and engine state is read
        /// throughout, and whose events the constructor subscribes to through
        /// SynchronizedWixHandler.
        /// </summary>
        private readonly DvrBootstrapperApplication _ba;
        /// <summary>
        /// Tree items for the installable package's visible features, rebuilt by RunTests after
        /// Detect and exposed through Features.
        /// </summary>
        private readonly BindingList<ITreeListItem> _features;
        /// <summary>
        /// Stays null unless Help.pdf exists next to the executing assembly; CanExecuteHelpCommand
        /// enables help only when it is set.
        /// </summary>
        private readonly string _helpFileName;
        /// <summary>
        /// Read once from the WixBundleInstalled engine variable. When true, Detect turns an
        /// install flow into Modify, and an uninstall without detected package info is still
        /// allowed.
        /// </summary>
        private readonly bool _isWixBundleInstalled;

        /// <summary>
        /// Reads CanExecuteCheckHttpPortCommand; the "Port taken" validation rule passes only when
        /// this returns false.
        /// </summary>
        private bool IsPortTaken { get { return CanExecuteCheckHttpPortCommand(); } }

        /// <summary>
        /// Set by PlanAndApply and cleared when Apply completes. It tells the Plan completion
        /// handler to start Apply immediately instead of ending the busy state.
        /// </summary>
        private bool _applyAfterPlan;
        /// <summary>
        /// Id of the package currently executing, set at ExecutePackageBegin and cleared at
        /// ExecuteComplete.
        /// </summary>
        private string _currentPackageId;
        private int _httpPort;
        private bool _ignoreExistingConfiguration;
        private bool _ignoreExistingLicense;
        private string _installFolder;
        /// <summary>
        /// UI language of the wizard; starts as the LCID of the neutral "en" culture until the
        /// constructor reads the bootstrapper's value.
        /// </summary>
        private int _installLocale = CultureInfo.GetCultureInfo("en").LCID;
        private bool _isLicenseAgreementAccepted;
        private bool _keepConfiguration;
        private bool _keepLicense;
        /// <summary>
        /// Action last passed to PlanAndApply; UpdateProgress picks the uninstalling or installing
        /// message from it.
        /// </summary>
        private LaunchAction _launchAction;
        /// <summary>
        /// Product locale, separate from the UI locale above; FlushValues writes it to the LOCALE
        /// engine variable.
        /// </summary>
        private int _locale = CultureInfo.GetCultureInfo("en").LCID;
        /// <summary>
        /// Last reported progress, kept within 0..100 by OnInstallProgress and reset to 0 whenever
        /// a phase begins.
        /// </summary>
        private int _progress;
        /// <summary>
        /// Counts Retry answers in the files-in-use dialog. A nonzero count makes the next
        /// files-in-use callback retry once without asking and resets the count; each phase start
        /// also resets it.
        /// </summary>
        private int _retryCount;
        private WizardFlow _wizardFlow;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Order matters here. The locale list is filled before the locale properties are set. The
        /// platform, take-over and flow checks come last; those that fail set WizardFlow to
        /// UnableToInstall and return early, which leaves license acceptance and the keep flags at
        /// their defaults.
        /// </summary>
        protected SetupWizardViewModel(DvrBootstrapperApplication ba)
        {
            _ba = ba;
            Caption = SetupWizardViewModel_Caption.ToUi();

            // Help can be invoked only when a help file was found, because CanExecuteHelpCommand
            // checks _helpFileName, which is assigned a few lines below.
            CommandViewModel.SetCommand<SetupWizardViewModel, ICommand>(this, x => x.HelpCommand,
                new HardCommand(ExecuteHelpCommand, CanExecuteHelpCommand));

            var checkHttpPortCommand = new HardCommand(ExecuteCheckHttpPortCommand, CanExecuteCheckHttpPortCommand);
            CheckHttpPortCommand = checkHttpPortCommand;
            RegisterCommand(checkHttpPortCommand);

            Locales = new BindingList<ILookupEntry>();

            LicenseAgreementFilename =
                Path.Combine(ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly()),
                             "LicenseAgreement.rtf");

            TargetFolder = _ba.GetTargetFolder();
            Manufacturer = _ba.GetManufacturer();
            InstallFolder = _ba.GetInstallFolder();

            _features = new BindingList<ITreeListItem>();

            var helpFileName =
                Path.Combine(ReflectionHelpers.GetDirectoryName(Assembly.GetExecutingAssembly()), "Help.pdf");
            // Only a file that exists is remembered, so a missing help document just leaves the
            // help command disabled.
            if (File.Exists(helpFileName))
                _helpFileName = helpFileName;

            ErrorCaption = SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
            // This first assignment already builds and starts the Install steps. Later assignments
            // in this constructor rebuild the steps only when the value differs.
            WizardFlow = WizardFlow.Install;
            // HttpPort carries two rules: the value must pass ValidationHelpers.IsValidPort, and
            // IsPortTaken must be false.
            AddValidationRule(() => HttpPort, () => this, x => ValidationHelpers.IsValidPort(x.HttpPort),
                              x => "Invalid port");
            AddValidationRule(() => HttpPort, () => this, x => !IsPortTaken, x => "Port taken");



            // Step errors switch the wizard to the error flow, except errors reported after the
            // wizard has finished.
            StepError += SetupWizardViewModel_StepError;

            // Numeric engine variables are compared to zero, so any nonzero WixBundleInstalled
            // counts as installed.
            _isWixBundleInstalled = (_ba.Engine.NumericVariables["WixBundleInstalled"] != 0);

            // The handler subscribes to the bootstrapper events in its own constructor and
            // captures SynchronizationContext.Current at that moment. Every relayed callback then
            // goes through that context, so the thread this runs on decides where the handlers
            // below execute.
            SynchronizedWixHandler synchronizedWixHandler = new SynchronizedWixHandler(_ba);
            // Files-in-use and restart handling show dialogs, so these handlers are attached only
            // when the engine runs with a display. In a silent run (Display.None) those events
            // have no subscriber, and Send drops them.
            if (ba.Command.Display != Display.None)
                synchronizedWixHandler.ExecuteFilesInUse += OnExecuteFilesInUse;
            if (ba.Command.Display != Display.None)
                synchronizedWixHandler.RestartRequired += OnRestartRequired;
            synchronizedWixHandler.PhaseBegin += OnPhaseBegin;
            synchronizedWixHandler.PhaseComplete += OnPhaseComplete;
            synchronizedWixHandler.InstallProgress += OnInstallProgress;
            synchronizedWixHandler.ExecutePackageBegin += synchronizedWixHandler_ExecutePackageBegin;
            synchronizedWixHandler.ExecuteComplete += synchronizedWixHandler_ExecuteComplete;

            // The selectable cultures come from _ba.Lcids. Setting InstallLocale to a value other
            // than the "en" default changes the thread's UI culture and refreshes the bootstrapper
            // strings, so later texts are localized.
            RefreshLocales(Locales);
            InstallLocale = _ba.GetInstallLocale();
            Locale = _ba.GetProductLocale();

            // A package for any platform other than x86 needs a 64-bit OS. On a 32-bit OS the
            // constructor stops here with the incompatible-platform error and
            // ERROR_INSTALL_PLATFORM_UNSUPPORTED.
            if (_ba.GetPlatform() != Platform.X86 && !Environment.Is64BitOperatingSystem)
            {
                ErrorCaption = SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
                ErrorMessage = SetupWizardViewModel_Message_IncompatiblePlatform.ToUi();
                ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
                WizardFlow = WizardFlow.UnableToInstall;
                Status = MsiExitCode.ERROR_INSTALL_PLATFORM_UNSUPPORTED;
                return;
            }

            // In silent (None) and passive runs the agreement counts as accepted. With full
            // display, the LicenseAgreement step keeps Next disabled until the user accepts.
            IsLicenseAgreementAccepted = ba.Command.Display == Display.None || ba.Command.Display == Display.Passive;

            // A missing KEEPLICENSE variable reads as 0, so KeepLicense defaults to false.
            // KEEPCONFIGURATION below follows the same rule.
            var keepLicenseValue = _ba.Engine.NumericVariables.Contains("KEEPLICENSE") ? _ba.Engine.NumericVariables["KEEPLICENSE"] : 0;
            KeepLicense = keepLicenseValue != 0;

            var keepConfigValue = _ba.Engine.NumericVariables.Contains("KEEPCONFIGURATION") ? _ba.Engine.NumericVariables["KEEPCONFIGURATION"] : 0;
            KeepConfiguration = keepConfigValue != 0;

            // Take-over mode requires existing data with a configuration that is both detected and
            // valid. Anything else ends the run with ERROR_INVALID_DATA and the single error step.
            if (_ba.PackageInfo.InstallMode == InstallMode.TakeOver)
            {
                if (_ba.ExistingData == null)
                {
                    Status = MsiExitCode.ERROR_INVALID_DATA;
                    WizardFlow = WizardFlow.UnableToInstall;
                    return;
                }

                if (_ba.ExistingData.Configuration == null ||
                    !_ba.ExistingData.Configuration.IsDetected ||
                    !_ba.ExistingData.Configuration.IsValid)
                {
                    Status = MsiExitCode.ERROR_INVALID_DATA;
                    WizardFlow = WizardFlow.UnableToInstall;
                    return;
                }
            }

            // The command-line action comes first: Uninstall and Modify choose their flows
            // directly. Otherwise a detected license or a detected configuration chooses
            // ExistingDataInstall, and plain Install remains only when neither is found. Detect
            // completion can still change this, for example to Upgrade or Modify.
            if (_ba.Command.Action == LaunchAction.Uninstall)
                WizardFlow = WizardFlow.Uninstall;
            else if (_ba.Command.Action == LaunchAction.Modify)
                WizardFlow = WizardFlow.Modify;

            else if (_ba.ExistingData != null && _ba.ExistingData.License != null &&
                     _ba.ExistingData.License.IsDetected)
            {
                WizardFlow = WizardFlow.ExistingDataInstall;
            }
            else if (_ba.ExistingData != null && _ba.ExistingData.Configuration != null &&
                     _ba.ExistingData.Configuration.IsDetected)
            {
                WizardFlow = WizardFlow.ExistingDataInstall;
            }
            else
            {
                WizardFlow = WizardFlow.Install;
            }
        }

        /// <summary>
        /// Turns an HRESULT into the message of the exception that Marshal.GetExceptionForHR builds
        /// for it; the Apply handler calls it only with a nonzero status.
        /// </summary>
        protected string GetMessage(int hResult)
        {
            return Marshal.GetExceptionForHR(hResult).Message;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Restart outcome of the last Apply, stored when that phase completes.
        /// </summary>
        public ApplyRestart ApplyRestart { get; protected set; }

        [NotifyPropertyChanged(false)]
        public long BytesRequired
        {
            // Returns 0 when no bootstrapper application is set; MinimumBytesRequired below does
            // the same.
            get { return _ba == null ? 0 : _ba.BytesRequired; }
        }

        [NotifyPropertyChanged(false)]
        public override bool CanClose
        {
            // Closing is allowed only while no engine phase is running; the setter ignores
            // assignments.
            get { return !IsBusy; }
            set { }
        }

        public ICommand CheckHttpPortCommand { get; private set; }

        [NotifyPropertyChanged(false)]
        public string ErrorCaption { get; protected set; }

        [NotifyPropertyChanged(false)]
        public string ErrorHeader { get; protected set; }

        [NotifyPropertyChanged(false)]
        public string ErrorMessage { get; protected set; }

        [NotifyPropertyChanged(false)]
        public string ExistingConfigurationInformation { get; protected set; }

        [NotifyPropertyChanged(false)]
        public string ExistingLicenseInformation { get; protected set; }

        public BindingList<ITreeListItem> Features
        {
            get { return _features; }
        }

        /// <summary>
        /// HasLicense belongs to the package being installed; the existing-license step in the
        /// ExistingDataInstall and Upgrade flows requires it.
        /// </summary>
        public bool HasLicense { get { return _ba.PackageInfo.HasLicense; } }
        public bool IsUninstallOptionsAvailable { get { return _ba.UninstallOptionsAvailable; } }

        /// <summary>
        /// Virtual; returns true in this class.
        /// </summary>
        public virtual bool IsProductLanguagesAvailable { get { return true; } }

        public int HttpPort
        {
            get { return _httpPort; }
            set { SetProperty2(ref _httpPort, value, "HttpPort"); }
        }

        public bool IgnoreExistingConfiguration
        {
            get { return _ignoreExistingConfiguration; }
            set { SetProperty2(ref _ignoreExistingConfiguration, value, "IgnoreExistingConfiguration"); }
        }

        public bool IgnoreExistingLicense
        {
            get { return _ignoreExistingLicense; }
            set { SetProperty2(ref _ignoreExistingLicense, value, "IgnoreExistingLicense"); }
        }

        public string InstallFolder
        {
            get { return _installFolder; }
            set { SetProperty2(ref _installFolder, value, "InstallFolder"); }
        }

        public int InstallLocale
        {
            get
            {
                return _installLocale;
            }
            set
            {
                // Nothing below runs when the value is unchanged, so assigning the same LCID again
                // does not refresh the strings.
                if (!SetProperty2(ref _installLocale, value, "InstallLocale"))
                    return;

                // The new LCID becomes the thread's UI culture before the bootstrapper refreshes
                // its strings, so later resource lookups such as the caption use the new language.
                // An LCID the system does not know makes GetCultureInfo throw.
                var culture = CultureInfo.GetCultureInfo(value);
                Thread.CurrentThread.CurrentUICulture = culture;
                _ba.RefreshStrings();

                Caption = SetupWizardViewModel_Caption.ToUi();
                // Raised so that bindings on DisplayStep are re-read in the new language.
                OnPropertyChanged(() => DisplayStep);
            }
        }

        /// <summary>
        /// Set to true when any phase begins. It goes back to false when Detect ends, when Plan
        /// ends without a follow-up Apply, and when Apply ends. Most step buttons, closing and
        /// auto-forward depend on it.
        /// </summary>
        [NotifyPropertyChanged(false)]
        public bool IsBusy { get; protected set; }
        /// <summary>
        /// When true, the Installing and Uninstalling steps cannot be cancelled.
        /// </summary>
        public bool IsForwardOnly { get; set; }

        public bool IsLicenseAgreementAccepted
        {
            get { return _isLicenseAgreementAccepted; }
            set { SetProperty2(ref _isLicenseAgreementAccepted, value, "IsLicenseAgreementAccepted"); }
        }

        [NotifyPropertyChanged(false)]
        public bool IsUpgrade
        {
            get { return _ba.IsUpgrade; }
        }

        public bool KeepConfiguration
        {
            get { return _keepConfiguration; }
            set { SetProperty2(ref _keepConfiguration, value, "KeepConfiguration"); }
        }

        public bool KeepLicense
        {
            get { return _keepLicense; }
            set { SetProperty2(ref _keepLicense, value, "KeepLicense"); }
        }

        [NotifyPropertyChanged(false)]
        public string LicenseAgreementFilename { get; protected set; }

        public int Locale
        {
            get { return _locale; }
            set { SetProperty2(ref _locale, value, "Locale"); }
        }

        public BindingList<ILookupEntry> Locales { get; private set; }

        [NotifyPropertyChanged(false)]
        public string Manufacturer { get; private set; }

        [NotifyPropertyChanged(false)]
        public long MinimumBytesRequired
        {
            get { return _ba == null ? 0 : _ba.MinimumBytesRequired; }
        }

        public Phase Phase { get; protected set; }

        [NotifyPropertyChanged(false)]
        public string ProgressMessage { get; private set; }

        [NotifyPropertyChanged(false)]
        public int ProgressPercentage { get; private set; }

        /// <summary>
        /// Ids of the visible features of the installable package whose planned state is Local.
        /// Single requires exactly one installable package. The component-selection step allows
        /// Next only when this sequence is non-empty.
        /// </summary>
        public IEnumerable<string> SelectedIds
        {
            get
            {
                var package = _ba.Packages.Single(x => x.IsInstallable);
                if (package == null)
                    return Enumerable.Empty<string>();

                return package.Features.Where(x => x.IsVisible && x.PlannedState == FeatureState.Local).Select(x => x.Id);
            }
        }
        /// <summary>
        /// Exit code of the run. It is set by the constructor, by phase completion and by closing
        /// without acceptance.
        /// </summary>
        public MsiExitCode Status { get; set; }

        [NotifyPropertyChanged(false)]
        public string StepCaption { get; protected set; }

        [NotifyPropertyChanged(false)]
        public string TargetFolder { get; private set; }

        [NotifyPropertyChanged(false)]
        public bool IsConfigurationValid
        {
            // Requires a detected configuration first. A missing ExistingData or Configuration
            // therefore yields false before Configuration.IsValid is read.
            get { return IsConfigurationDetected && _ba.ExistingData.Configuration.IsValid; }
        }

        [NotifyPropertyChanged(false)]
        public bool IsConfigurationDetected
        {
            get
            {
                if (_ba.ExistingData == null)
                    return false;

                if (_ba.ExistingData.Configuration == null)
                    return false;

                return _ba.ExistingData.Configuration.IsDetected;
            }
        }

        [NotifyPropertyChanged(false)]
        public bool IsLicenseUsable
        {
            // Follows the same pattern for the license: it is usable only if it was detected
            // first.
            get { return IsLicenseDetected && _ba.ExistingData.License.IsUsable; }
        }

        [NotifyPropertyChanged(false)]
        public bool IsLicenseDetected
        {
            get
            {
                if (_ba.ExistingData == null)
                    return false;

                if (_ba.ExistingData.License == null)
                    return false;

                return _ba.ExistingData.License.IsDetected;
            }
        }

        [NotifyPropertyChanged(false)]
        public WizardFlow WizardFlow
        {
            get { return _wizardFlow; }
            set
            {
                // An unchanged value does nothing. A change stops the running wizard, rebuilds
                // _steps for the new flow and restarts it, which is how phase handlers jump to the
                // error, modify or upgrade steps.
                if (!PropertyChangedNotifier.SetField(ref _wizardFlow, value))
                    return;

                Stop();
                InitializeWizardFlow(value);
                Start();
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised by UnplanFailedFeatures for each feature it switches to Absent.
        /// </summary>
        public event EventHandler<FeatureEventArgs> FeaturesChanged;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Writes the wizard's choices into engine variables; PlanAndApply calls it just before
        /// planning. IGNORELICENSE is 0 only when the existing license is usable and not ignored.
        /// IGNORECONFIGURATION is 0 only when the configuration is valid and not ignored. For
        /// example, a valid configuration with IgnoreExistingConfiguration false gives
        /// IGNORECONFIGURATION 0; the same configuration ignored gives 1.
        /// </summary>
        public virtual void FlushValues()
        {
            _ba.Engine.StringVariables["INSTALLFOLDER"] = InstallFolder;
            _ba.Engine.NumericVariables["INSTALLLOCALE"] = InstallLocale;
            _ba.Engine.NumericVariables["LOCALE"] = Locale;
            _ba.Engine.NumericVariables["KEEPLICENSE"] = (KeepLicense ? 1 : 0);
            _ba.Engine.NumericVariables["KEEPCONFIGURATION"] = (KeepConfiguration ? 1 : 0);
            _ba.Engine.NumericVariables["IGNORELICENSE"] = (IsLicenseUsable && !IgnoreExistingLicense ? 0 : 1);
            _ba.Engine.NumericVariables["IGNORECONFIGURATION"] =
                (IsConfigurationValid && !IgnoreExistingConfiguration ? 0 : 1);
            // STARTSERVICES takes a value found in _ba.Variables if there is one. Otherwise it is
            // 1 exactly when an existing valid configuration is kept: valid and not ignored gives
            // 1, and ignored or invalid gives 0.
            _ba.Engine.NumericVariables["STARTSERVICES"] = _ba.Variables.TryGetValue("STARTSERVICES", out var startServices) 
                                                            ? startServices :
                                                            (IsConfigurationValid && !IgnoreExistingConfiguration ? 1 : 0);
        }

        /// <summary>
        /// Returns the installable package's feature with the given id; Single throws unless
        /// exactly one feature has that id.
        /// </summary>
        public Feature GetFeature(string id)
        {
            var package = _ba.Packages.Single(x => x.IsInstallable);
            if (package == null)
                return null;

            return package.Features.Single(x => x.Id == id);
        }

        /// <summary>
        /// Sets the feature's planned state to Local when it is selected and to Absent otherwise,
        /// then calls UpdateState so that the selection step's Next condition, which uses
        /// SelectedIds and ValidateFeatures, is re-evaluated against the new plan.
        /// </summary>
        public void UpdateFeature(string id, bool isSelected)
        {
            var package = _ba.Packages.Single(x => x.IsInstallable);
            if (package != null)
            {
                var feature = package.Features.Single(x => x.Id == id);
                feature.PlannedState = isSelected ? FeatureState.Local : FeatureState.Absent;
            }

            UpdateState();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Auto-forward is blocked while an engine phase runs.
        /// </summary>
        protected override bool CanAutoForward()
        {
            return !IsBusy && base.CanAutoForward();
        }

        /// <summary>
        /// Virtual and returns true in this class. The "Port taken" rule reads it through
        /// IsPortTaken.
        /// </summary>
        protected virtual bool CanExecuteCheckHttpPortCommand()
        {
            return true;
        }

        protected override bool CanExecuteHelpCommand()
        {
            return _helpFileName != null;
        }

        protected virtual void ExecuteCheckHttpPortCommand()
        {
        }

        /// <summary>
        /// Opens the help PDF with the shell's default handler. A failure to start it is swallowed,
        /// so the wizard keeps running.
        /// </summary>
        protected override void ExecuteHelpCommand()
        {
            try
            {
                Process.Start(_helpFileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats the installed package's edition into the message shown when Detect finds another
        /// edition and CrossOemUpgradeAllowed is false.
        /// </summary>
        protected virtual string GetAnotherOemIsInstalledMessage()
        {
            return string.Format(SetupWizardViewModel_Message_AnotherOemInstalled_Format, _ba.InstalledPackageInfo.Edition).ToUi();
        }

        /// <summary>
        /// Virtual; returns null in this class.
        /// </summary>
        protected virtual ExistingData GetExistingData()
        {
            return null;
        }

        /// <summary>
        /// Rebuilds _steps from scratch for the given flow. Each flow that changes the machine ends
        /// in a required working step and then a completion step. The working step's Enter calls
        /// PlanAndApply, and its cancel asks the engine to cancel only while busy in Apply. Next is
        /// disabled while IsBusy. Flows that are not listed, and the default case, leave _steps
        /// empty.
        /// </summary>
        protected virtual void InitializeWizardFlow(WizardFlow flow)
        {
            _steps.Clear();

            switch (flow)
            {
                case WizardFlow.Modify:
                    {
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ModifyWelcome)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true
                        });

                        // Entering feature selection unplans editable features whose tests failed
                        // and warns about any failures that remain. Next needs at least one
                        // selected feature and no Local feature with a failing test.
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
                        {
                            EnterDelegate = x =>
                            {
                                CheckFailedMandatoryFeatures();
                            },
                            CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 1
                        });

                        // Entering this step starts planning. Progress and completion arrive
                        // through the phase handlers, and a successful Apply calls
                        // ExecuteNextCommand to reach the completed step.
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
                        {
                            EnterDelegate = x => { PlanAndApply(LaunchAction.Modify); },
                            CanExecuteCancelDelegate = () => !IsForwardOnly,
                            CancelDelegate =
                                () =>
                                {
                                    // A cancel request is passed on only while Apply is running;
                                    // during Detect or Plan it does nothing here.
                                    if (IsBusy && _ba.CurrentPhase == Phase.Apply)
                                        _ba.RequestCancel();
                                },
                            IsRequired = true
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ModifyCompleted)
                        {
                            EnterDelegate = x => { InstallCompleted(); },
                            CanExecuteCancelDelegate = () => true
                        });
                    }
                    break;
                case WizardFlow.Uninstall:
                    {
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ModifyWelcome)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true
                        });
                        // The options step is added only when the bootstrapper reports uninstall
                        // options.
                        if(IsUninstallOptionsAvailable)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UninstallOptions)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                            });
                        }
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Uninstalling)
                        {
                            CanExecuteCancelDelegate = () => !IsForwardOnly,
                            CancelDelegate =
                                () =>
                                {
                                    if (IsBusy && _ba.CurrentPhase == Phase.Apply)
                                        _ba.RequestCancel();
                                },
                            EnterDelegate = x => { PlanAndApply(LaunchAction.Uninstall); },
                            IsRequired = true
                        });

						// This completion step has no Enter action, unlike the other completion
						// steps, which call InstallCompleted.
						_steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UninstallCompleted)
						{
							CanExecuteCancelDelegate = () => true
						});
					}
					break;
				case WizardFlow.Install:
					{
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.InstallWelcome)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true
                        });

                        // Next stays disabled until the agreement is accepted, which the
                        // constructor presets for silent and passive runs.
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 1
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.DestinationFolder)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 3
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
                        {
                            EnterDelegate = x =>
                            {
                                CheckFailedMandatoryFeatures();
                            },
                            CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 4
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
                        {
                            EnterDelegate = x => { PlanAndApply(LaunchAction.Install); },
                            CanExecuteCancelDelegate = () => !IsForwardOnly,
                            CancelDelegate =
                                () =>
                                {
                                    if (IsBusy && _ba.CurrentPhase == Phase.Apply)
                                        _ba.RequestCancel();
                                },
                            IsRequired = true
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Completed)
                        {
                            EnterDelegate = x => { InstallCompleted(); },
                            CanExecuteCancelDelegate = () => true
                        });
                    }
                    break;
				case WizardFlow.ExistingDataInstall:
					{
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.InstallWelcome)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 1
                        });

                        // The existing-license step appears only when a license was detected and
                        // the package being installed carries one. Its Enter shows the license
                        // caption and details and forces IgnoreExistingLicense for an unusable
                        // license. CheckExistingLicense decides whether moving forward is allowed.
                        if (_ba.ExistingData != null && _ba.ExistingData.License != null &&
                            _ba.ExistingData.License.IsDetected && _ba.PackageInfo.HasLicense)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingLicenseDetected)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                                EnterDelegate = x =>
                                {
                                    StepCaption = _ba.ExistingData.License.Caption;
                                    ExistingLicenseInformation = _ba.ExistingData.License.Info;

                                    if (!_ba.ExistingData.License.IsUsable)
                                        IgnoreExistingLicense = true;

                                    UpdateState();
                                },
                                OnForward = CheckExistingLicense,
                                IsIndexed = true,
                                IndexGroup = 2
                            });
                        }

                        // The configuration step appears whenever a configuration was detected. An
                        // invalid configuration is forced to be ignored, which FlushValues turns
                        // into IGNORECONFIGURATION 1 and, without an override, STARTSERVICES 0.
                        if (_ba.ExistingData != null && _ba.ExistingData.Configuration != null &&
                            _ba.ExistingData.Configuration.IsDetected)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingConfigurationaDetected)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                                EnterDelegate = x =>
                                {
                                    StepCaption = _ba.ExistingData.Configuration.Caption;
                                    ExistingConfigurationInformation = _ba.ExistingData.Configuration.Info;

                                    if (!_ba.ExistingData.Configuration.IsValid)
                                        IgnoreExistingConfiguration = true;

                                    UpdateState();
                                },
                                IsIndexed = true,
                                IndexGroup = 2
                            });
                        }

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.DestinationFolder)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 3
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
                        {
                            EnterDelegate = x =>
                            {
                                CheckFailedMandatoryFeatures();
                            },
                            CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 4
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
                        {
                            EnterDelegate = x => { PlanAndApply(LaunchAction.Install); },
                            CanExecuteCancelDelegate = () => !IsForwardOnly,
                            CancelDelegate =
                                () =>
                                {
                                    if (IsBusy && _ba.CurrentPhase == Phase.Apply)
                                        _ba.RequestCancel();
                                },
                            IsRequired = true
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingDataCompleted)
                        {
                            EnterDelegate = x => { InstallCompleted(); },
                            CanExecuteCancelDelegate = () => true
                        });
                    }
                    break;
                // Upgrade has no destination-folder step, and its optional steps all use index
                // group 1.
                case WizardFlow.Upgrade:
                    {
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UpgradeWelcome)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.LicenseAgreement)
                        {
                            CanExecuteNextStepDelegate = () => !IsBusy && IsLicenseAgreementAccepted,
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 1
                        });

                        // On upgrade, the license step is shown only for a license that is
                        // detected and usable but not valid, and only when the package carries a
                        // license.
                        if (_ba.ExistingData != null && _ba.ExistingData.License != null &&
                            _ba.ExistingData.License.IsDetected && _ba.ExistingData.License.IsUsable &&
                            !_ba.ExistingData.License.IsValid && _ba.PackageInfo.HasLicense)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingLicenseDetected)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                                EnterDelegate = x =>
                                {
                                    StepCaption = _ba.ExistingData.License.Caption;
                                    ExistingLicenseInformation = _ba.ExistingData.License.Info;

                                    if (!_ba.ExistingData.License.IsUsable)
                                        IgnoreExistingLicense = true;

                                    UpdateState();
                                },
                                OnForward = CheckExistingLicense,
                                IsIndexed = true,
                                IndexGroup = 1
                            });
                        }

                        // The configuration step on upgrade also requires the bootstrapper to
                        // allow cross-OEM upgrades.
                        if (_ba.ExistingData != null && _ba.ExistingData.Configuration != null &&
                            _ba.ExistingData.Configuration.IsDetected &&
                            _ba.CrossOemUpgradeAllowed)
                        {
                            _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ExistingConfigurationaDetected)
                            {
                                CanExecuteNextStepDelegate = () => !IsBusy,
                                CanExecutePreviousStepDelegate = () => !IsBusy,
                                CanExecuteCancelDelegate = () => true,
                                EnterDelegate = x =>
                                {
                                    StepCaption = _ba.ExistingData.Configuration.Caption;
                                    ExistingConfigurationInformation = _ba.ExistingData.Configuration.Info;

                                    if (!_ba.ExistingData.Configuration.IsValid)
                                        IgnoreExistingConfiguration = true;

                                    UpdateState();
                                },
                                IsIndexed = true,
                                IndexGroup = 1
                            });
                        }

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.ComponentSelection)
                        {
                            EnterDelegate = x =>
                            {
                                CheckFailedMandatoryFeatures();
                            },
                            CanExecuteNextStepDelegate = () => !IsBusy && SelectedIds.Any() && ValidateFeatures(),
                            CanExecutePreviousStepDelegate = () => !IsBusy,
                            CanExecuteCancelDelegate = () => true,
                            IsIndexed = true,
                            IndexGroup = 1
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.Installing)
                        {
                            EnterDelegate = x => { PlanAndApply(LaunchAction.Install); },
                            CanExecuteCancelDelegate = () => !IsForwardOnly,
                            CancelDelegate =
                                () =>
                                {
                                    if (IsBusy && _ba.CurrentPhase == Phase.Apply)
                                        _ba.RequestCancel();
                                },
                            IsRequired = true
                        });

                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.UpgradeCompleted)
                        {
                            EnterDelegate = x => { InstallCompleted(); },
                            CanExecuteCancelDelegate = () => true
                        });
                    }
                    break;
				case WizardFlow.UnableToInstall:
					{
                        // The error flow holds one required step with no delegates. ErrorCaption,
                        // ErrorHeader, ErrorMessage and usually Status are set before each switch
                        // to it.
                        _steps.Add(new SetupWizardStep(SetupWizardStepViewKind.AnotherVersionDetected)
                        {
                            IsRequired = true
                        });
                    }
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Empty in this class; the install, modify, upgrade and existing-data completion steps
		/// call it on entry.
		/// </summary>
		protected void InstallCompleted()
		{
		}

		/// <summary>
		/// Virtual and accepts by default. CheckExistingLicense calls it only for a usable license
		/// that is not valid and not ignored.
		/// </summary>
		protected virtual bool OnCheckLicense()
		{
			return true;
		}

		protected override void OnClosed(ClosedEventArgs e)
		{
			// A close that was not accepted reports ERROR_INSTALL_USEREXIT and replaces any
			// earlier status.
			if (!e.IsAccepted)
				Status = MsiExitCode.ERROR_INSTALL_USEREXIT;

			base.OnClosed(e);
		}

		protected void OnFeaturesChanged(FeatureEventArgs e)
		{
			var handler = FeaturesChanged;
			if (handler != null)
				handler(this, e);
		}

		#endregion

		#region Private methods.


		/// <summary>
		/// Forward check of the existing-license step. Moving on is allowed when the license is
		/// ignored, unusable or already valid. Otherwise OnCheckLicense decides, and an exception
		/// from it also lets the wizard move forward.
		/// </summary>
		private bool CheckExistingLicense()
		{
			// Reuse an existing license.
			if (IgnoreExistingLicense)
				return true;

			if (!IsLicenseUsable)
				return true;

			if (_ba.ExistingData.License.IsValid)
				return true;

			try
			{
				return OnCheckLicense();
			}
			catch
			{
				return true;
			}
		}

		/// <summary>
		/// Runs on entering feature selection. Failing editable features are unplanned first, so
		/// ValidateFeatures can fail only for features that are not editable or not visible but
		/// still planned Local. The warning dialog is skipped in silent runs.
		/// </summary>
		private void CheckFailedMandatoryFeatures()
		{
			UnplanFailedFeatures();

			if (!ValidateFeatures())
			{
				if (_ba.Command.Display != Display.None)
				{
					WarnFailedFeatures();
				}
			}

			UpdateState();
		}

		/// <summary>
		/// Answers the engine's files-in-use callback. After a Retry answer, the next callback
		/// retries once without a dialog and clears the counter, so the dialog reappears only if
		/// the files are still in use after that automatic retry.
		/// </summary>
		private void OnExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
		{
			if (_retryCount != 0)
			{
				_retryCount = 0;
				e.Result = Result.Retry;
				return;
			}

			var filesInUse = new List<string>();
			// e.Files holds pairs of a process id followed by a description. Pairs with a blank id
			// are skipped. A description that already contains the id is shown unchanged;
			// otherwise the id is appended, so "1234" and "app.exe" give "app.exe (Process Id:
			// 1234)".
			for (var i = 0; i < e.Files.Count; i += 2)
			{
				if (!string.IsNullOrWhiteSpace(e.Files[i]))
					filesInUse.Add(e.Files[i + 1].Contains(e.Files[i]) 
						? e.Files[i + 1] 
						: $"{e.Files[i + 1]} (Process Id: {e.Files[i]})");
			}

			var filesInUseText = string.Join(Environment.NewLine, filesInUse);
			var dr = DialogUtils.ShowMessageBox(
					Caption,
					SetupWizardViewModel_OnExecuteFilesInUse_MessageHeader,
					string.Format(SetupWizardViewModel_OnExecuteFilesInUse_MessageTextFormat, filesInUseText),
					MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);

			// Abort stops the operation, Retry retries and counts the answer, and any other
			// result, including a dismissed dialog, ignores the locked files.
			switch (dr)
			{
				case DialogResult.Abort:
					e.Result = Result.Abort;
					break;

				case DialogResult.Retry:
					e.Result = Result.Retry;
					_retryCount++;
					break;

				default:
					e.Result = Result.Ignore;
					break;
			}
		}

		private void OnInstallProgress(object sender, InstallProgressEventArgs e)
		{
			// The value is clamped to 0..100. For example, -5 becomes 0 and 130 becomes 100.
			if (e.ProgressPercentage < 0)
			{
				_progress = 0;
			}
			else if (e.ProgressPercentage > 100)
			{
				_progress = 100;
			}
			else
			{
				_progress = e.ProgressPercentage;
			}

            // The progress text and percentage are refreshed before UpdateState.
            UpdateProgress();
			UpdateState();
		}

		private void OnPhaseBegin(object sender, PhaseBeginEventArgs e)
		{
			// Every phase start resets progress and the retry counter and marks the wizard busy,
			// which disables most step buttons, closing and auto-forward.
			_progress = 0;
			_retryCount = 0;

			IsBusy = true;
			UpdateProgress();
			UpdateState();
		}

		/// <summary>
		/// Handles Detect, Plan and Apply completion on the captured context. An exception while
		/// reacting switches to the error flow with the exception's text, and UpdateState runs
		/// afterwards in every case.
		/// </summary>
		private void OnPhaseComplete(object sender, PhaseCompletedEventArgs e)
		{
			try
			{
				Phase = e.Phase;

                // The engine status is stored as the exit code first, unless the run already ended
                // with its own code. The Detect checks below may overwrite it with a more specific code.
                if (WizardFlow != WizardFlow.UnableToInstall)
                    Status = (MsiExitCode)e.Status;

                switch (e.Phase)
                {
				    case Phase.Detect:
				    {
					    // Tests run in every case except the combination of Display.None with an
					    // Uninstall action.
					    if (_ba.Command.Display != Display.None ||
					        _ba.Command.Action != LaunchAction.Uninstall)
					    {
						    RunTests();
					    }

					    string validationMessage;
					    // An uninstall needs either detected package info or the bundle-installed
					    // flag. With neither, the product-not-installed error and
					    // ERROR_PRODUCT_UNINSTALLED end the run.
					    if (_ba.Command.Action == LaunchAction.Uninstall)
					    {
						    if (_ba.InstalledPackageInfo == null && !_isWixBundleInstalled)
						    {
							    ErrorCaption = SetupWizardViewModel_MessageCaption_ProductNotInstalled;
							    ErrorMessage = SetupWizardViewModel_MessageCaption_ProductNotInstalled.ToUi();
							    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							    Status = MsiExitCode.ERROR_PRODUCT_UNINSTALLED;
							    WizardFlow = WizardFlow.UnableToInstall;
						    }
					    }
					    else if (!ValidatePackage(out validationMessage) &&
					             (WizardFlow != WizardFlow.Uninstall && WizardFlow != WizardFlow.UnableToInstall))
					    {
						    // Reached when a package-level test failed during a flow other than
						    // uninstall or the error flow. The failed messages, separated by blank
						    // lines, become the error text.
						    ErrorCaption = SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
						    ErrorMessage = validationMessage.ToUi();
						    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
						    Status = MsiExitCode.ERROR_INSTALL_FAILURE;
						    WizardFlow = WizardFlow.UnableToInstall;
					    }
					    else if (_isWixBundleInstalled)
					    {
						    // An already registered bundle turns an install flow into Modify.
						    if (WizardFlow != WizardFlow.Uninstall && WizardFlow != WizardFlow.UnableToInstall)
							    WizardFlow = WizardFlow.Modify;
					    }
					    else if (_ba.InstalledPackageInfo != null)
					    {
						    // The installed package is checked in this order: a different edition
						    // (unless cross-OEM upgrade is allowed), a different package type, a
						    // different platform, then a newer or equal MSI version. Each of these
						    // ends in ERROR_PRODUCT_VERSION. Only an older, non-null installed
						    // version reaches the last branch, which turns Install or
						    // ExistingDataInstall into Upgrade.
						    if (_ba.InstalledPackageInfo.Edition != _ba.PackageInfo.Edition &&
						        !(_ba.CrossOemUpgradeAllowed))
						    {
							    ErrorCaption = SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							    ErrorMessage = GetAnotherOemIsInstalledMessage();
							    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							    Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							    WizardFlow = WizardFlow.UnableToInstall;
						    }
						    else if (_ba.InstalledPackageInfo.PackageType != _ba.PackageInfo.PackageType)
						    {
							    ErrorCaption = SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							    ErrorMessage = SetupWizardViewModel_Message_AnotherEditionInstalled.ToUi();
							    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							    Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							    WizardFlow = WizardFlow.UnableToInstall;
						    }
						    else if (_ba.InstalledPackageInfo.Platform != _ba.PackageInfo.Platform)
						    {
							    ErrorCaption = SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							    ErrorMessage = SetupWizardViewModel_Message_IncomaptiblePlatformInstalled.ToUi();
							    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							    Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							    WizardFlow = WizardFlow.UnableToInstall;
						    }
						    else if (_ba.InstalledPackageInfo.MsiVersion > _ba.PackageInfo.MsiVersion)
						    {
							    ErrorCaption = SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							    ErrorMessage = SetupWizardViewModel_Message_NewerVersionInstalled.ToUi();
							    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							    Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							    WizardFlow = WizardFlow.UnableToInstall;
						    }
						    else if (_ba.InstalledPackageInfo.MsiVersion == _ba.PackageInfo.MsiVersion)
						    {
							    ErrorCaption = SetupWizardViewModel_MessageCaption_AnotherVersionDetected;
							    ErrorMessage = SetupWizardViewModel_Message_AnotherVersionInstalled.ToUi();
							    ErrorHeader = SetupWizardViewModel_Message_WelcomeToWizard.ToUi();
							    Status = MsiExitCode.ERROR_PRODUCT_VERSION;
							    WizardFlow = WizardFlow.UnableToInstall;
						    }
						    else if (_ba.InstalledPackageInfo.MsiVersion != null)
						    {
							    if (WizardFlow == WizardFlow.Install || WizardFlow == WizardFlow.ExistingDataInstall)
								    WizardFlow = WizardFlow.Upgrade;
						    }
					    }

					    // Detect ends the busy state whatever flow was chosen above.
					    IsBusy = false;

					    break;
				    }

				    case Phase.Plan:
				    {
					    // A successful Plan started by PlanAndApply goes straight to Apply, with a
					    // zero parent window handle. A failed Plan, or one not started by
					    // PlanAndApply, just ends the busy state.
					    if (e.Status == 0 && _applyAfterPlan)
						    _ba.Engine.Apply(IntPtr.Zero);
					    else
						    IsBusy = false;

					    break;
				    }

				    case Phase.Apply:
				    {

					    // The restart outcome is stored and the apply-after-plan flag cleared
					    // before any dialog or flow change, so a later manual Plan does not chain
					    // into Apply.
					    ApplyRestart = e.Restart;

					    _applyAfterPlan = false;

					    // The reboot warning appears only when there is a display; silent runs
					    // just keep the restart value in ApplyRestart.
					    if (e.Restart == ApplyRestart.RestartRequired)
					    {
						    if (_ba.Command.Display != Display.None)
						    {
							    DialogUtils.ShowWarning(Caption,
							                            SetupWizardViewModel_OnRestartRequired_MessageHeader,
							                            SetupWizardViewModel_RebootRequiredToProceed_MessageText);
						    }
					    }

					    IsBusy = false;

					    // Success moves the wizard to the completed step. A nonzero status
					    // switches to the error flow with the HRESULT's message from GetMessage;
					    // Status already holds that code from the start of this handler.
					    if (e.Status == 0)
					    {
						    ExecuteNextCommand();
					    }
					    else
					    {
						    ErrorCaption = SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
						    ErrorMessage = GetMessage(e.Status);
						    ErrorHeader = SetupWizardViewModel_Message_InstallationFailed.ToUi();
						    WizardFlow = WizardFlow.UnableToInstall;
					    }

					    break;
				    }					
				}
			}
			catch (Exception ex)
			{
				ErrorCaption = SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
				ErrorMessage = ex.Message;
				ErrorHeader = SetupWizardViewModel_Message_InstallationFailed.ToUi();
				WizardFlow = WizardFlow.UnableToInstall;
			}

			UpdateState();
		}

		/// <summary>
		/// Asks whether to reboot now. Only Yes sets e.Restart, so No or a dismissed dialog leaves
		/// the reboot for later.
		/// </summary>
		private void OnRestartRequired(object sender, RestartRequiredEventArgs e)
		{
			var dr =
				DialogUtils.ShowMessageBox(
					Caption, SetupWizardViewModel_OnRestartRequired_MessageHeader,
					SetupWizardViewModel_OnRestartRequired_MessageText,
					MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,
					answers: new Dictionary<DialogResult, string>
					{
						{DialogResult.Yes, SetupWizardViewModel_OnRestartRequired_RebootNow},
						{DialogResult.No, SetupWizardViewModel_OnRestartRequired_Manually_reboot_later}
					}
					);
			e.Restart = dr == DialogResult.Yes;
		}

		/// <summary>
		/// Order matters. The engine variables are written before Plan so the plan sees them, and
		/// _applyAfterPlan is set before Plan starts so that its completion continues to Apply.
		/// </summary>
		private void PlanAndApply(LaunchAction launchAction)
		{
			FlushValues();
			_launchAction = launchAction;
			_applyAfterPlan = true;
			_ba.Engine.Plan(launchAction);
		}

		/// <summary>
		/// Rebuilds the bound list with list-change notifications suspended. Each LCID from the
		/// bootstrapper becomes an entry with the culture's display name; LCIDs that CultureInfo
		/// rejects are skipped without notice.
		/// </summary>
		private void RefreshLocales(BindingList<ILookupEntry> locales)
		{
			using (Helpers.SuspendListChangedEvents(locales, true))
			{
				locales.Clear();
				foreach (var lcid in _ba.Lcids)
				{
					try
					{
						var culture = CultureInfo.GetCultureInfo(lcid);
						var item = new LookupEntry<int>(lcid, culture.DisplayName);
						locales.Add(item);
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Runs the package tests, and the tests of every feature including hidden ones, only while
		/// their Tests are still null, so results from an earlier Detect are reused. It also
		/// rebuilds the feature tree from visible features. Tests of hidden features can still make
		/// ValidateFeatures fail.
		/// </summary>
		private void RunTests()
		{
			var package = _ba.Packages.Single(x => x.IsInstallable);
			if (package != null && package.Tests == null)
				package.Tests = _ba.RunTests(package.TestListType);

			using (Helpers.SuspendListChangedEvents(_features, true))
			{
				_features.Clear();

                if (package == null)
				    return;

				foreach (var feature in package.Features)
				{
					if (feature.IsVisible)
					{
						// Each visible feature becomes a tree item keyed by its id, disabled when
						// the feature is not editable.
						var item = new TreeListItem(feature.Id)
						{
							Text = string.Format(SetupWizardViewModel_TreeListItem_Text_Format, feature.Name.ToUi()),
							IsEnabled = feature.IsEditable
						};
						_features.Add(item);
					}

					if (feature.Tests == null)
						feature.Tests = _ba.RunTests(feature.TestListType);
				}
			}
		}

		private void SetupWizardViewModel_StepError(object sender, StepErrorEventArgs e)
		{
			// Errors reported at a finished-complete stage are swallowed. Any other step error
			// replaces the flow with the error step showing the exception's text and leaves Status
			// unchanged.
			if (e.Stage.HasFlag(Stage.FinishedComplete))
			{
				e.Handled = true;
				return;
			}

            ErrorCaption = SetupWizardViewModel_MessageCaption_InstallationCannotContinue;
            ErrorMessage = e.Exception.Message;
            ErrorHeader = SetupWizardViewModel_Message_InstallationFailed.ToUi();
            WizardFlow = WizardFlow.UnableToInstall;
			e.Handled = true;
		}

		private void synchronizedWixHandler_ExecuteComplete(
			object sender, ExecuteCompleteEventArgs e)
		{
			// Package end and start only update the current package id, then refresh progress and
			// state.
			_currentPackageId = null;

			UpdateProgress();
			UpdateState();
		}

		private void synchronizedWixHandler_ExecutePackageBegin(
			object sender, ExecutePackageBeginEventArgs e)
		{
			_currentPackageId = e.PackageId;

			UpdateProgress();
			UpdateState();
		}

		/// <summary>
		/// Every visible, editable feature with at least one failed test is set to Absent and
		/// announced through FeaturesChanged. Features the user cannot change keep their planned
		/// state, and ValidateFeatures then reports them.
		/// </summary>
		private void UnplanFailedFeatures()
		{
			var package = _ba.Packages.Single(x => x.IsInstallable);
			if (package == null)
				return;

			var featuresWithFailedTests = package.Features.Where(x => x.Tests.Any(t => !t.Passed));
			foreach (var feature in featuresWithFailedTests.Where(x => x.IsEditable && x.IsVisible))
			{
				feature.PlannedState = FeatureState.Absent;
				OnFeaturesChanged(new FeatureEventArgs(feature));
			}
		}

		private void UpdateProgress()
		{
		    var packageId = string.Empty;
            
            // The message is chosen by the last planned action: Uninstall gives the uninstalling
            // format, and any other action gives the installing format. The percentage copies
            // _progress.
            if (_launchAction == LaunchAction.Uninstall)
				ProgressMessage = string.Format(Csc.Properties.Resources.UpdateProgress_Uninstalling_Format, packageId);
			else
				ProgressMessage = string.Format(Csc.Properties.Resources.UpdateProgress_Installing_Format, packageId);

			ProgressPercentage = _progress;
		}

		/// <summary>
		/// True when no feature planned as Local has a failed test. It reads feature Tests, which
		/// RunTests fills during Detect.
		/// </summary>
		private bool ValidateFeatures()
		{
			var package = _ba.Packages.Single(x => x.IsInstallable);
			if (package != null)
				return !package.Features.Any(x => x.PlannedState == FeatureState.Local && x.Tests.Any(t => !t.Passed));

			return true;
		}

		/// <summary>
		/// Joins the messages of failed package-level tests, separated by blank lines, into message
		/// and returns false. When every test passed, message is null and the result is true. It
		/// relies on RunTests having filled package.Tests.
		/// </summary>
		private bool ValidatePackage(out string message)
		{
			var package = _ba.Packages.Single(x => x.IsInstallable);
			if (package != null && package.Tests.Any(t => !t.Passed))
			{
				message = string.Join(Environment.NewLine + Environment.NewLine,
					package.Tests.Where(x => !x.Passed).Select(t => string.Join(Environment.NewLine + Environment.NewLine, new[] { t.Message })));

				return false;
			}
			message = null;

			return true;
		}

		/// <summary>
		/// Shows one error dialog listing the failed-test messages of every feature still planned
		/// Local, with blank lines between the messages.
		/// </summary>
		private void WarnFailedFeatures()
		{
			var package = _ba.Packages.Single(x => x.IsInstallable);
			if (package != null)
			{
				var message = string.Join(Environment.NewLine + Environment.NewLine, package.Features.Where(x => x.PlannedState == FeatureState.Local && x.Tests.Any(t => !t.Passed)).Select(f => string.Join(Environment.NewLine + Environment.NewLine, f.Tests.Where(x => !x.Passed).Select(x => x.Message))));

				DialogUtils.ShowError(string.Format(message.ToUi()), SetupWizardViewModel_Error_Header, SetupWizardViewModel_Error_Caption);
			}
		}
		#endregion

        /// <summary>
        /// Relays bootstrapper engine events as the view model's phase and progress events, passing
        /// each one through the synchronization context current when the handler was created.
        /// Detect, Plan and Apply begin and complete events collapse into PhaseBegin and
        /// PhaseComplete carrying the phase. Detect and Plan completions use Result.None and
        /// ApplyRestart.None. The other events forward their original args objects, so values a
        /// handler writes, such as e.Result or e.Restart, land on the object the engine raised.
        /// </summary>
        private class SynchronizedWixHandler
        {
            /// <summary>
            /// Captured at construction, so it belongs to the thread that created the view model.
            /// </summary>
            private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

            public SynchronizedWixHandler(DvrBootstrapperApplication ba)
            {
                ba.DetectBegin += BaDetectBegin;
                ba.DetectComplete += BaDetectComplete;
                ba.PlanBegin += BaPlanBegin;
                ba.PlanComplete += BaPlanComplete;
                ba.ApplyBegin += BaApplyBegin;
                ba.ApplyComplete += BaApplyComplete;
                ba.ExecuteFilesInUse += BaExecuteFilesInUse;
                ba.ExecuteMsiMessage += BaExecuteMsiMessage;
                ba.RestartRequired += BaRestartRequired;
                ba.ExecutePackageBegin += BaExecutePackageBegin;
                ba.ExecuteComplete += BaExecuteComplete;
                ba.InstallProgress += Ba_InstallProgress;
            }

            public event EventHandler<ExecuteCompleteEventArgs> ExecuteComplete;
            public event EventHandler<ExecuteFilesInUseEventArgs> ExecuteFilesInUse;
            public event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
            public event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
            public event EventHandler<InstallProgressEventArgs> InstallProgress;
            public event EventHandler<PhaseBeginEventArgs> PhaseBegin;
            public event EventHandler<PhaseCompletedEventArgs> PhaseComplete;
            public event EventHandler<RestartRequiredEventArgs> RestartRequired;

            private void Ba_InstallProgress(object sender, InstallProgressEventArgs e)
            {
                Send(InstallProgress, e);
            }

            private void BaApplyBegin(object sender, ApplyBeginEventArgs e)
            {
                Send(PhaseBegin, new PhaseBeginEventArgs(Phase.Apply));
            }

            private void BaApplyComplete(object sender, ApplyCompleteEventArgs e)
            {
                Send(PhaseComplete, new PhaseCompletedEventArgs(Phase.Apply, e.Status, e.Result, e.Restart));
            }

            private void BaDetectBegin(object sender, DetectBeginEventArgs e)
            {
                Send(PhaseBegin, new PhaseBeginEventArgs(Phase.Detect));
            }

            private void BaDetectComplete(object sender, DetectCompleteEventArgs e)
            {
                Send(PhaseComplete, new PhaseCompletedEventArgs(Phase.Detect, e.Status,
                                                                Result.None, ApplyRestart.None));
            }

            private void BaExecuteComplete(object sender, ExecuteCompleteEventArgs e)
            {
                Send(ExecuteComplete, e);
            }

            private void BaExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
            {
                Send(ExecuteFilesInUse, e);
            }

            private void BaExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
            {
                Send(ExecuteMsiMessage, e);
            }

            private void BaExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
            {
                Send(ExecutePackageBegin, e);
            }

            private void BaPlanBegin(object sender, PlanBeginEventArgs e)
            {
                Send(PhaseBegin, new PhaseBeginEventArgs(Phase.Plan));
            }

            private void BaPlanComplete(object sender, PlanCompleteEventArgs e)
            {
                Send(PhaseComplete, new PhaseCompletedEventArgs(Phase.Plan, e.Status,
                                                                Result.None, ApplyRestart.None));
            }

            private void BaRestartRequired(object sender, RestartRequiredEventArgs e)
            {
                Send(RestartRequired, e);
            }

            private void Send<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs e)
            {
                // Events with no subscriber are dropped. Otherwise the handler is invoked through
                // Helpers.Send with the captured context.
                if (handler != null)
                    Helpers.Send(_synchronizationContext, () => handler(this, e));
            }
        }
	}
}
