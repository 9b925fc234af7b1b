/*
 * A wizard step tagged with the page kind it shows; its title is looked up in resources by that
 * kind's name.
 */
using Csc.Views.Wizards;
using Install.Bootstrapper.Properties;

namespace Install.Bootstrapper.SetupWizard
{
    public class SetupWizardStep : WizardStep
    {
        public SetupWizardStep(SetupWizardStepViewKind viewKind)
        {
            ViewKind = viewKind;
        }

        public SetupWizardStepViewKind ViewKind { get; private set; }

        public override string Title
        {
            // Builds a key such as SetupWizardStep_Title_LicenseAgreement; a kind with no such
            // resource gives a null title.
            get { return Resources.ResourceManager.GetString("SetupWizardStep_Title_" + ViewKind, Resources.Culture); }
        }
    }
}
