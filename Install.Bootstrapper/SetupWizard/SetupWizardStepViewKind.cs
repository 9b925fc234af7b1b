/*
 * Lists the pages a setup wizard step can show; resource keys for page texts and step titles are
 * built from these names.
 */
namespace Install.Bootstrapper.SetupWizard
{
    /// <summary>
    /// The page that a setup wizard step shows.
    /// </summary>
    public enum SetupWizardStepViewKind
    {
        InstallWelcome,
        ModifyWelcome,
        UpgradeWelcome,
        LicenseAgreement,
        ExistingLicenseDetected,
        /// <summary>
        /// The name is used as it stands in resource keys, so renaming it changes which texts are
        /// found.
        /// </summary>
        ExistingConfigurationaDetected,
        DestinationFolder,
        ComponentSelection,
        UninstallOptions,
        Installing,
        Uninstalling,
        Completed,
        ModifyCompleted,
        UpgradeCompleted,
        ExistingDataCompleted,
        UninstallCompleted,
        AnotherVersionDetected
    }
}
