namespace Install.Bootstrapper
{
    /// <summary>
    /// The sequences of steps that the setup wizard can go through.
    /// </summary>
    public enum WizardFlow
    {
        /// <summary>
        /// No flow chosen yet.
        /// </summary>
        None,
        Install,
        ExistingDataInstall,
        Upgrade,
        Modify,
        Uninstall,
        UnableToInstall
    }
}
