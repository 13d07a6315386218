namespace UnifiedTools_CS
{
    /// <summary>
    /// What follows a patch's installation.
    /// </summary>
    public enum PostInstallActionEnum
    {
        None,
        Reboot
    }

    /// <summary>
    /// The role of an installation step; the main installer's executable is the one that
    /// ReplaceMainInstaller points at the downloaded file.
    /// </summary>
    public enum InstallationStepCategory
    {
        Other,
        MainInstaller
    }

    /// <summary>
    /// How an installation condition compares its script's result with its value.
    /// </summary>
    public enum InstallationConditionOperatorEnum
    {
        EQUAL,
        NOT_EQUAL
    }
}
