/*
 * Shows the setup wizard as a fixed-size dialog with a caption, a page built for the current
 * step's view kind, and Help, Back, Next and Cancel buttons that call the view model. Each
 * PropertyChanged or StateChanged event from the model runs RefreshView. RefreshView rebuilds the
 * page only when CurrentStep becomes another object. It then reads the caption and button states
 * again and runs the refresher delegates that BuildPage registered for each model-bound control.
 * The _isRefreshing flag keeps control change events raised by those refreshers from writing back
 * into the model. While the model is started, closing the window acts as a cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Csc.Controls;
using Install.Bootstrapper.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper.SetupWizard
{
    /// <summary>
    /// The setup wizard's window: the page of the current step and the buttons that move between steps. It reads the
    /// model again whenever the model's state or one of its properties changes.
    /// </summary>
    public class SetupWizardForm : Form
    {
        #region Constants and Fields

        private readonly Button _back = new Button { Name = "Back", Text = Resources.SetupWizardForm_Back };
        /// <summary>
        /// Has no Text here because RefreshView sets it to Close or Cancel, depending on
        /// IsLastStep.
        /// </summary>
        private readonly Button _cancel = new Button { Name = "Cancel" };
        private readonly Label _stepCaption = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font(DefaultFont.FontFamily, 12, FontStyle.Bold) };
        private readonly Button _help = new Button { Name = "Help", Text = Resources.SetupWizardForm_Help };
        private readonly SetupWizardViewModel _model;
        private readonly Button _next = new Button { Name = "Next", Text = Resources.SetupWizardForm_Next };
        private readonly Panel _page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        /// <summary>
        /// Holds one delegate per model-bound control on the current page, each copying a model
        /// value into its control. BuildPage clears and refills the list, and each RefreshView runs
        /// it in order at the end.
        /// </summary>
        private readonly List<Action> _pageRefreshers = new List<Action>();

        /// <summary>
        /// The step the page was last built for, compared by reference, so a page is rebuilt only
        /// when CurrentStep returns a different object.
        /// </summary>
        private object _pageStep;
        /// <summary>
        /// True while RefreshView runs. Control handlers check it so values pushed in by refreshers
        /// are not sent back to the model, and a model event raised during a refresh returns at
        /// once instead of nesting.
        /// </summary>
        private bool _isRefreshing;

        #endregion

        #region Constructors and Destructors

        public SetupWizardForm(SetupWizardViewModel model)
        {
            _model = model;
            Size = new Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            // RightToLeft flow puts the first control added at the right edge, giving Help, Back,
            // Next, Cancel from left to right.
            buttons.Controls.AddRange(new Control[] { _cancel, _next, _back, _help });
            // Docking is laid out from the last child to the first, so _page, added first, fills
            // whatever the bottom buttons and top caption leave.
            Controls.AddRange(new Control[] { _page, _stepCaption, buttons });

            _help.Click += (sender, e) => _model.HelpCommand.Execute();
            _back.Click += (sender, e) => _model.ExecutePreviousCommand();
            _next.Click += (sender, e) => _model.ExecuteNextCommand();
            _cancel.Click += (sender, e) => Cancel();

            _model.PropertyChanged += (sender, e) => RefreshView();
            _model.StateChanged += (sender, e) => RefreshView();
            // Close goes through OnFormClosing, so the window only closes once the model no longer
            // reports IsStarted.
            _model.Closed += (sender, e) => Close();
            // Does nothing until the model reports IsStarted, so the first page appears with the
            // first model event after that.
            RefreshView();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Closing the window while the wizard runs is a cancel.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the model is started, every close request is refused. It turns into the Cancel
            // button's action only when that button is enabled; otherwise it is dropped.
            if (_model.IsStarted)
            {
                e.Cancel = true;
                if (_cancel.Enabled)
                    Cancel();
            }

            base.OnFormClosing(e);
        }

        private static Label AddLabel(Control page, string text)
        {
            // A MaximumSize height of 0 means no height limit, so AutoSize wraps long text onto
            // more lines at 500 pixels instead of widening the label.
            var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 6, 0, 6) };
            page.Controls.Add(label);
            return label;
        }

        private static void AddLabel(Control page, string text, FontStyle style)
        {
            // Only the style changes; the font family and size come from the form's default font.
            AddLabel(page, text).Font = new Font(DefaultFont, style);
        }

        /// <summary>
        /// A label that shows the text again on every refresh.
        /// </summary>
        private Label AddLabel(Control page, Func<string> text)
        {
            // The cast selects the string overload, since a bare null would match both it and the
            // Func<string> overload.
            var label = AddLabel(page, (string)null);
            // The label starts empty and gets its text from the first refresh after the page is
            // built, then again on every later one.
            _pageRefreshers.Add(() => label.Text = text());
            return label;
        }

        private void AddCheckBox(Control page, string name, string text, Func<bool> get, Action<bool> set)
        {
            var box = new CheckBox { Name = name, Text = text, AutoSize = true };
            box.CheckedChanged += (sender, e) =>
            {
                // Setting Checked from a refresher also raises CheckedChanged; the flag stops that
                // from calling set.
                if (!_isRefreshing)
                    set(box.Checked);
            };
            page.Controls.Add(box);
            _pageRefreshers.Add(() => box.Checked = get());
        }

        private void AddLocales(Control page, string name, string text, Func<int> get, Action<int> set)
        {
            AddLabel(page, text);
            var box = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, DisplayMember = "Text" };
            // The items are the model's locale entries, shown by their Text property.
            box.Items.AddRange(_model.Locales.Cast<object>().ToArray());
            box.SelectedIndexChanged += (sender, e) =>
            {
                // SelectedItem is null when a refresher found no matching locale, and such a
                // change is not sent to the model.
                if (!_isRefreshing && box.SelectedItem != null)
                    set((int)((ILookupEntry)box.SelectedItem).Key);
            };
            page.Controls.Add(box);
            // Selects the entry whose Key, as an int, equals the model's value. With no match,
            // FirstOrDefault gives null and the box shows no selection.
            _pageRefreshers.Add(() => box.SelectedItem = _model.Locales.FirstOrDefault(x => (int)x.Key == get()));
        }

        private void BuildPage(SetupWizardStepViewKind kind)
        {
            _page.Controls.Clear();
            // Both are cleared so the old page's refreshers stop running against controls that are
            // no longer shown.
            _pageRefreshers.Clear();
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            _page.Controls.Add(page);

            // Looks up an intro text per kind, for example SetupWizardForm_Text_LicenseAgreement.
            // GetString returns null for a missing key, so kinds without that resource get no
            // intro label.
            var text = Resources.ResourceManager.GetString("SetupWizardForm_Text_" + kind, Resources.Culture);
            if (text != null)
                AddLabel(page, text);

            switch (kind)
            {
                case SetupWizardStepViewKind.InstallWelcome:
                case SetupWizardStepViewKind.ModifyWelcome:
                case SetupWizardStepViewKind.UpgradeWelcome:
                    AddLocales(page, "InstallLocale", Resources.SetupWizardForm_SetupLanguage, () => _model.InstallLocale, x => _model.InstallLocale = x);
                    if (_model.IsProductLanguagesAvailable)
                        AddLocales(page, "Locale", Resources.SetupWizardForm_ProductLanguage, () => _model.Locale, x => _model.Locale = x);
                    break;

                case SetupWizardStepViewKind.LicenseAgreement:
                    var license = new RichTextBox { ReadOnly = true, Width = 500, Height = 220 };
                    // Without the file, the box stays empty instead of LoadFile failing.
                    if (File.Exists(_model.LicenseAgreementFilename))
                        license.LoadFile(_model.LicenseAgreementFilename);
                    page.Controls.Add(license);
                    AddCheckBox(page, "Accept", Resources.SetupWizardForm_AcceptLicenseAgreement,
                                () => _model.IsLicenseAgreementAccepted, x => _model.IsLicenseAgreementAccepted = x);
                    break;

                case SetupWizardStepViewKind.ExistingLicenseDetected:
                    AddLabel(page, () => _model.ExistingLicenseInformation);
                    AddCheckBox(page, "IgnoreExistingLicense", Resources.SetupWizardForm_IgnoreExistingLicense,
                                () => _model.IgnoreExistingLicense, x => _model.IgnoreExistingLicense = x);
                    break;

                case SetupWizardStepViewKind.ExistingConfigurationaDetected:
                    AddLabel(page, () => _model.ExistingConfigurationInformation);
                    AddCheckBox(page, "IgnoreExistingConfiguration", Resources.SetupWizardForm_IgnoreExistingConfiguration,
                                () => _model.IgnoreExistingConfiguration, x => _model.IgnoreExistingConfiguration = x);
                    break;

                case SetupWizardStepViewKind.DestinationFolder:
                    AddLabel(page, Resources.SetupWizardForm_InstallFolder);
                    var folder = new TextBox { Name = "InstallFolder", Width = 400 };
                    folder.TextChanged += (sender, e) =>
                    {
                        // Each keystroke writes the folder to the model. Browse writes its path
                        // straight to the model, and the text box takes it on the next refresh.
                        if (!_isRefreshing)
                            _model.InstallFolder = folder.Text;
                    };
                    var browse = new Button { Name = "Browse", Text = Resources.SetupWizardForm_Browse, AutoSize = true };
                    browse.Click += (sender, e) =>
                    {
                        using (var dialog = new FolderBrowserDialog { SelectedPath = _model.InstallFolder })
                            if (dialog.ShowDialog(this) == DialogResult.OK)
                                _model.InstallFolder = dialog.SelectedPath;
                    };
                    page.Controls.AddRange(new Control[] { folder, browse });
                    _pageRefreshers.Add(() => folder.Text = _model.InstallFolder);
                    // Converts bytes to whole mebibytes by integer division: 5,500,000 / 1,048,576
                    // gives 5, and anything under 1,048,576 bytes shows 0.
                    AddLabel(page, () => string.Format(Resources.SetupWizardForm_BytesRequired_Format, _model.BytesRequired / (1024 * 1024)));
                    break;

                case SetupWizardStepViewKind.ComponentSelection:
                    foreach (var item in _model.Features)
                    {
                        // Copied to a local so each checkbox's delegates keep this feature's id.
                        var id = item.Id;
                        // Shows checked only when the feature's planned state is Local; any other
                        // planned state shows unchecked.
                        AddCheckBox(page, id, item.Text, () => _model.GetFeature(id).PlannedState == FeatureState.Local,
                                    x => _model.UpdateFeature(id, x));
                        // The checkbox just added is the page's last control, so this disables it
                        // for features the user may not change.
                        page.Controls[page.Controls.Count - 1].Enabled = item.IsEnabled;
                    }
                    break;

                case SetupWizardStepViewKind.UninstallOptions:
                    AddCheckBox(page, "KeepLicense", Resources.SetupWizardForm_KeepLicense, () => _model.KeepLicense, x => _model.KeepLicense = x);
                    AddCheckBox(page, "KeepConfiguration", Resources.SetupWizardForm_KeepConfiguration,
                                () => _model.KeepConfiguration, x => _model.KeepConfiguration = x);
                    break;

                case SetupWizardStepViewKind.Installing:
                case SetupWizardStepViewKind.Uninstalling:
                    AddLabel(page, () => _model.ProgressMessage);
                    var progress = new ProgressBar { Name = "Progress", Width = 500 };
                    page.Controls.Add(progress);
                    // ProgressBar.Value throws outside Minimum to Maximum (0 to 100 by default),
                    // so the model's percentage must stay in that range.
                    _pageRefreshers.Add(() => progress.Value = _model.ProgressPercentage);
                    break;

                case SetupWizardStepViewKind.AnotherVersionDetected:
                    // The header is read once when the page is built, while the message below is
                    // read again on every refresh.
                    AddLabel(page, _model.ErrorHeader, FontStyle.Bold);
                    AddLabel(page, () => _model.ErrorMessage).Name = "ErrorMessage";
                    break;
            }
        }

        private void Cancel()
        {
            // On the last step the button reads Close and closes the model; on any other step it
            // runs the cancel command.
            if (_model.IsLastStep)
                _model.Close(true);
            else
                _model.ExecuteCancelCommand();
        }

        private void RefreshView()
        {
            // Nothing is shown before the model starts. A model event raised by a refresher's
            // change during a refresh stops here instead of recursing.
            if (!_model.IsStarted || _isRefreshing)
                return;

            _isRefreshing = true;
            try
            {
                // CurrentStep must be a SetupWizardStep; any other step type makes this cast
                // throw.
                var step = (SetupWizardStep)_model.CurrentStep;
                if (step != _pageStep)
                {
                    _pageStep = step;
                    BuildPage(step.ViewKind);
                }

                Text = _model.Caption;
                // The two existing-data steps show the model's StepCaption; every other step shows
                // DisplayStep.
                _stepCaption.Text = step.ViewKind == SetupWizardStepViewKind.ExistingLicenseDetected ||
                                    step.ViewKind == SetupWizardStepViewKind.ExistingConfigurationaDetected
                    ? _model.StepCaption
                    : _model.DisplayStep;
                _help.Enabled = _model.HelpCommand.CanExecute();
                _back.Enabled = _model.CanExecutePreviousCommand();
                _next.Enabled = _model.CanExecuteNextCommand();
                _cancel.Text = _model.IsLastStep ? Resources.SetupWizardForm_Close : Resources.SetupWizardForm_Cancel;
                _cancel.Enabled = _model.IsLastStep ? _model.CanClose : _model.CanExecuteCancelCommand();
                // Runs after any rebuild, so a new page's controls get their values in the same
                // refresh.
                foreach (var refresh in _pageRefreshers)
                    refresh();
            }
            finally
            {
                // Reset in finally so that a throwing refresher does not block all later
                // refreshes.
                _isRefreshing = false;
            }
        }

        #endregion
    }
}
