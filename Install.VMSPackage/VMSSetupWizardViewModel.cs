/*
 * Wizard view model for this package that copies its choices into engine variables and checks the
 * HTTP port through PortTester.
 */
using Install.Bootstrapper;

namespace Install.VMSPackage
{
    public class VMSSetupWizardViewModel : SetupWizardViewModel
    {
        private readonly VMSBootstrapperApplication _ba;

        public VMSSetupWizardViewModel(VMSBootstrapperApplication ba)
            : base(ba)
        {
            _ba = ba;
        }

        /// <summary>
        /// Pushes wizard state into engine variables that the bootstrapper reads later, for example
        /// INSTALLFOLDER in GetInstallFolder; booleans are stored as numeric 1 or 0.
        /// </summary>
        public override void FlushValues()
        {
            _ba.Engine.StringVariables["INSTALLFOLDER"] = InstallFolder;
            _ba.Engine.NumericVariables["INSTALLLOCALE"] = InstallLocale;
            _ba.Engine.NumericVariables["LOCALE"] = Locale;
            _ba.Engine.NumericVariables["KEEPLICENSE"] = KeepLicense ? 1 : 0;
            _ba.Engine.NumericVariables["KEEPCONFIGURATION"] = KeepConfiguration ? 1 : 0;
        }

        public override bool IsProductLanguagesAvailable
        {
            get { return false; }
        }

        /// <summary>
        /// Makes this step pass-through: it keeps moving in the direction the user came from, found
        /// by comparing the previous index with CurrentStepIndex; equal indices do nothing.
        /// </summary>
        private void EnterCheckPort(int previousStepIndex)
        {
            // we move backwards
            if (previousStepIndex > CurrentStepIndex)
            {
                // keep moving backward only if it's possible
                if (CanExecutePreviousCommand())
                {
                    ExecutePreviousCommand();
                }
            }
                // we are moving forward but as we don't need to have any conditional logic here - just move to the next step
            else if (previousStepIndex < CurrentStepIndex)
            {
                if (CanExecuteNextCommand())
                {
                    ExecuteNextCommand();
                }
            }
        }

        protected override bool CanExecuteCheckHttpPortCommand()
        {
            uint processId = 0;
            // True means some IPv4 connection or listener already uses HttpPort; the owning
            // process ID is discarded.
            return PortTester.IsPortTaken((ushort)HttpPort, ref processId);
        }
    }
}
