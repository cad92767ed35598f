namespace TorroRia.Update
{
    /// <summary>
    /// A package as the update server lists it, with where it is downloaded and unpacked
    /// </summary>
    public class PackageModel
    {
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// The installed version, or the server's when nothing is installed
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The server's version
        /// </summary>
        public string NewVersion { get; set; }

        public PackageStatus Status { get; set; }

        /// <summary>
        /// The downloaded package file
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// The folder the checked package is unpacked into
        /// </summary>
        public string UnzipPath { get; set; }

        public string DownloadDir { get; set; } = Path.GetTempPath();

        public long InstallSize { get; set; }

        public long ZipBytes { get; set; }

        public long InstallBytes { get; set; }
    }
}
