namespace Install.Bootstrapper
{
    /// <summary>
    /// The sequences of steps that the setup wizard can go through.
    /// </summary>
    public enum WizardFlow
    {
        Install,
        ExistingDataInstall,
        Upgrade,
        Modify,
        Uninstall,
        UnableToInstall
    }
}
