namespace TorroRia.Sdk
{
    /// <summary>
    /// Result of an install or upgrade
    /// </summary>
    public class InstallResult : BaseResult
    {
        public InstallResult(bool isSuccessed, ResultCode code) : base(isSuccessed, code)
        {
        }
    }
}
