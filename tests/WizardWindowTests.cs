/*
 * Runs the setup with its window and drives it through Wizard, checking page order, control
 * states, captions, and the variables and exit codes that each path leaves. Each test starts and
 * ends with Setup.Reset. Answer, Caption and Texts read dialogs and pages on the form's thread,
 * and All walks the control tree so that texts of nested controls are found.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Csc.Infrastructure.Setup;
using Install.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;
using static Install.Bootstrapper.SetupWizard.SetupWizardStepViewKind;

namespace Install.Tests.Unit
{
    public class WizardWindowTests : System.IDisposable
    {
        public WizardWindowTests()
        {
            Setup.Reset();
        }

        public void Dispose()
        {
            Setup.Reset();
        }

        [Fact]
        public void FullInstallGoesThroughEveryPage()
        {
            var wizard = new Wizard();
            wizard.Show(InstallWelcome);
            Assert.Equal("English", wizard.On(() => wizard.Find("InstallLocale").Text));
            wizard.Click("Next");

            wizard.Show(LicenseAgreement);
            // Next stays disabled until Accept is clicked; Click then waits for Next to become
            // enabled before pressing it.
            Assert.False(wizard.IsEnabled("Next"));
            wizard.Click("Accept");
            wizard.Click("Next");

            wizard.Show(DestinationFolder);
            // The folder is typed straight into the text box, and the final INSTALLFOLDER check
            // shows that the text box feeds the variable.
            wizard.On(() => wizard.Find("InstallFolder").Text = "/tmp/vms-wizard");
            wizard.Click("Next");

            wizard.Show(ComponentSelection);
            Assert.Equal("VMS Client", wizard.On(() => wizard.Find("VMS_Core").Text));
            // The two clicks turn the core check box off and on again; with it off, Next is
            // disabled.
            wizard.Click("VMS_Core");
            Assert.False(wizard.IsEnabled("Next"));
            wizard.Click("VMS_Core");
            wizard.Click("Next");

            wizard.Show(Installing);
            wizard.Show(Completed);
            wizard.Click("Cancel");

            Assert.Equal(0, wizard.Setup.WaitForExit());
            Assert.Equal("/tmp/vms-wizard", wizard.Setup["INSTALLFOLDER"]);
            Assert.True(File.Exists(Setup.RegistrationFile));
        }

        [Fact]
        public void ExistingDataPagesCarryTheirCaptionsAndTheIgnoredConfigurationIsWritten()
        {
            var application = new PackageApplication
            {
                DetectedData = new ExistingData
                {
                    License = new ExistingLicense { IsDetected = true, IsUsable = true, IsValid = true, Caption = "License found", Info = "License 42" },
                    Configuration = new ExistingConfiguration { IsDetected = true, IsValid = true, Caption = "Configuration found", Info = "Site A" }
                }
            };
            // HASLICENSE=1, together with the detected data, brings in the existing license and
            // configuration pages between the agreement and the destination folder.
            var wizard = new Wizard(application, "HASLICENSE=1");
            wizard.Show(InstallWelcome);
            wizard.Click("Next");
            wizard.Click("Accept");
            wizard.Click("Next");

            wizard.Show(ExistingLicenseDetected);
            Assert.Equal("License found", Caption(wizard));
            Assert.Contains("License 42", Texts(wizard));
            wizard.Click("Next");

            wizard.Show(ExistingConfigurationaDetected);
            Assert.Equal("Configuration found", Caption(wizard));
            Assert.Contains("Site A", Texts(wizard));
            // Only the configuration is ignored, so IGNORELICENSE ends as 0 and
            // IGNORECONFIGURATION as 1.
            wizard.Click("IgnoreExistingConfiguration");
            wizard.Click("Next");

            wizard.Show(DestinationFolder);
            Assert.Equal("Destination Folder", Caption(wizard));
            // Two more Next presses lead to ExistingDataCompleted in place of the plain flow's
            // Completed page.
            wizard.Click("Next");
            wizard.Click("Next");
            wizard.Show(ExistingDataCompleted);
            wizard.Click("Cancel");

            Assert.Equal(0, wizard.Setup.WaitForExit());
            Assert.Equal("0", wizard.Setup["IGNORELICENSE"]);
            Assert.Equal("1", wizard.Setup["IGNORECONFIGURATION"]);
            Assert.Equal("0", wizard.Setup["STARTSERVICES"]);
        }

        [Fact]
        public void CancelBeforeInstallingQuitsAndWhileInstallingShowsTheError()
        {
            var wizard = new Wizard();
            wizard.Show(InstallWelcome);
            wizard.Click("Cancel");
            Assert.Equal(1602, wizard.Setup.WaitForExit());

            wizard = new Wizard();
            wizard.Show(InstallWelcome);
            wizard.Click("Next");
            wizard.Click("Accept");
            wizard.Click("Next");
            wizard.Click("Next");
            wizard.Click("Next");
            // Cancel is pressed only after the Apply phase is reported, so it lands during
            // installation and leads to the error page instead of quitting.
            Wizard.WaitFor(() => wizard.Application.CurrentPhase == Phase.Apply);
            wizard.Click("Cancel");

            wizard.Show(AnotherVersionDetected);
            wizard.Click("Cancel");
            Assert.Equal(unchecked((int)0x80070642), wizard.Setup.WaitForExit());
            Assert.False(File.Exists(Setup.RegistrationFile));
        }

        [Fact]
        public void HelpIsEnabledOnlyWithTheHelpFileBesideTheApplication()
        {
            var wizard = new Wizard();
            wizard.Show(InstallWelcome);
            Assert.False(wizard.IsEnabled("Help"));
            wizard.Click("Cancel");
            wizard.Setup.WaitForExit();

            // Help.pdf is looked for beside the assembly that holds DvrBootstrapperApplication; an
            // empty file is enough to enable Help.
            var help = Path.Combine(Path.GetDirectoryName(typeof(DvrBootstrapperApplication).Assembly.Location), "Help.pdf");
            File.WriteAllText(help, "");
            try
            {
                wizard = new Wizard();
                wizard.Show(InstallWelcome);
                Assert.True(wizard.IsEnabled("Help"));
                wizard.Click("Cancel");
                wizard.Setup.WaitForExit();
            }
            finally
            {
                File.Delete(help);
            }
        }

        [Fact]
        public void InstalledBundleShowsModifyAndUninstallAndNewerVersionShowsTheError()
        {
            // The first quiet run installs, so the next windowed run opens on ModifyWelcome in the
            // Modify flow.
            Assert.Equal(0, Setup.Start("/quiet").WaitForExit());

            var wizard = new Wizard();
            wizard.Show(ModifyWelcome);
            Assert.Equal(WizardFlow.Modify, wizard.Model.WizardFlow);
            wizard.Click("Cancel");
            Assert.Equal(1602, wizard.Setup.WaitForExit());

            wizard = new Wizard("/uninstall");
            wizard.Show(ModifyWelcome);
            wizard.Click("Next");
            wizard.Show(UninstallCompleted);
            wizard.Click("Cancel");
            Assert.Equal(0, wizard.Setup.WaitForExit());
            Assert.False(File.Exists(Setup.RegistrationFile));

            // After the uninstall, a registry record of a newer version makes the wizard open on
            // the error page instead of a welcome page.
            Setup.RecordInstalledPackage("9.0.0.0", "Standard", "Client");

            wizard = new Wizard();
            wizard.Show(AnotherVersionDetected);
            Assert.Equal("A newer version of the product is already installed.", wizard.On(() => wizard.Find("ErrorMessage").Text));
            wizard.Click("Cancel");
            Assert.Equal(1638, wizard.Setup.WaitForExit());
        }

        [Fact]
        public void PassiveInstallRunsToTheEndAndLaunchesTheProgram()
        {
            var marker = Path.Combine(Path.GetTempPath(), "vms-launched");
            var target = Path.Combine(Path.GetTempPath(), "vms-launch.sh");
            File.Delete(marker);
            // The launch target is a shell script that touches a marker file, so the launch shows
            // up as the marker appearing; chmod makes the script executable.
            File.WriteAllText(target, "#!/bin/sh\ntouch " + marker + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + target).WaitForExit();

            Assert.Equal(0, Setup.Start(new ObservedVmsApplication(), "/passive", "LaunchTarget=" + target).WaitForExit());
            Wizard.WaitFor(() => File.Exists(marker));
        }

        [Fact]
        public void PromptsHandTheAnswersBackToTheEngine()
        {
            var wizard = new Wizard();
            wizard.Show(InstallWelcome);
            // The callbacks are called as the engine calls them, each on a pool thread, because
            // each one waits until its dialog is answered on the UI thread.
            var engine = (IBootstrapperApplication)wizard.Application;

            // The data holds a process id followed by a file name, which the dialog shows as the
            // name with its process id.
            var filesInUse = Task.Run(() => engine.OnExecuteFilesInUse("VMSPackage", 2, new[] { "42", "vms.exe" }));
            Assert.Contains("vms.exe (Process Id: 42)", Answer(wizard, "Retry"));
            Assert.Equal(Result.Retry, filesInUse.Result);
            // The second call returns Retry without any dialog being answered.
            Assert.Equal(Result.Retry, Task.Run(() => engine.OnExecuteFilesInUse("VMSPackage", 2, new[] { "42", "vms.exe" })).Result);

            var restart = Task.Run(() => engine.OnApplyComplete(0, ApplyRestart.RestartRequired));
            // A required restart raises two dialogs in turn, and the callback returns Restart only
            // after both are answered.
            Answer(wizard, "Restart now");
            Answer(wizard, "OK");
            Assert.Equal(Result.Restart, restart.Result);

            wizard.Click("Cancel");
            wizard.Setup.WaitForExit();
        }

        /// <summary>
        /// Waits for a dialog over the wizard, presses its button with the given text and gives the dialog's texts.
        /// </summary>
        private static string Answer(Wizard wizard, string button)
        {
            Form dialog = null;
            // Takes the last visible open form other than the wizard as the dialog, reading
            // OpenForms on the UI thread.
            Wizard.WaitFor(() => (dialog = wizard.On(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(x => x != wizard.Form && x.Visible))) != null);
            // The texts are collected before the button is pressed, while the dialog is still
            // shown.
            var texts = wizard.On(() => string.Join(" ", All(dialog).Select(x => x.Text)));
            wizard.Click(wizard.On(() => All(dialog).OfType<Button>().Single(x => x.Text == button)));
            // Waiting until the dialog is hidden keeps the next Answer from finding the same
            // dialog again.
            Wizard.WaitFor(() => wizard.On(() => !dialog.Visible));
            return texts;
        }

        /// <summary>
        /// The step caption over the page.
        /// </summary>
        private static string Caption(Wizard wizard)
        {
            // Single expects exactly one label placed directly on the form, outside the page's own
            // controls.
            return wizard.On(() => wizard.Form.Controls.OfType<Label>().Single().Text);
        }

        private static List<string> Texts(Wizard wizard)
        {
            return wizard.On(() => All(wizard.Form).Select(x => x.Text).ToList());
        }

        private static IEnumerable<Control> All(Control control)
        {
            // Lists each child before its descendants, recursing through every nested container.
            return control.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }
}
