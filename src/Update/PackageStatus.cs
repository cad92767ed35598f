namespace TorroRia.Update
{
    public enum PackageStatus
    {
        /// <summary>
        /// Not installed
        /// </summary>
        Available,

        /// <summary>
        /// No new version for this installer
        /// </summary>
        Installed,

        /// <summary>
        /// New version for this installer
        /// </summary>
        Upgradable,
        Uninstall,
        Invalid
    }
}
