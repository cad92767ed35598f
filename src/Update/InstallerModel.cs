namespace TorroRia.Update
{
    /// <summary>
    /// The installer package and where it is installed
    /// </summary>
    public class InstallerModel : PackageModel
    {
        public string InstalledDir { get; set; }

        public string ExecutablePath { get; set; }

        public string LanguagePrefix { get; set; }
    }
}
