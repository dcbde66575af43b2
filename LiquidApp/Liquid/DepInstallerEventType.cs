namespace Liquid
{
    /// <summary>
    /// An enumeration of the possible events during a dependency install.
    /// </summary>
    public enum DepInstallerEventType
    {
        /// <summary>
        /// The installation has just started.
        /// </summary>
        Started,
        /// <summary>
        /// A packag is being installed, such as the driver.
        /// </summary>
        StartedPkgInstall,
        /// <summary>
        /// A packag is finished being installed, such as the driver.
        /// </summary>
        FinishedPkgInstall,
        /// <summary>
        /// A package failed to install, such as the driver.
        /// </summary>
        FailedPkgInstall,
        /// <summary>
        /// The installation has concluded successfully.
        /// </summary>
        Finished,
        /// <summary>
        /// The installation has successfully concluded, but a reboot is required to finish the install
        /// procedure.
        /// </summary>
        FinishedNeedsReboot,
        /// <summary>
        /// The installation has been cancelled by the user.
        /// </summary>
        UserCancelled,
        /// <summary>
        /// Failed to connect to the helper application to invoke the administrator prompt to allow
        /// for installing the driver.
        /// </summary>
        FailedToConnectToHelper,
    }
}
