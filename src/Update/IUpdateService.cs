/*
 * Declares the update contract as three asynchronous operations, each taking an
 * InstallerUpdateViewModel and a CancellationToken and returning, in order, an InstallerModel, an
 * Sdk.InstallResult or a bool.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Threading.Tasks;

namespace TorroRia.Update
{
    public interface IUpdateService
    {
        //GetInstallerModelAsync
        Task<InstallerModel> GetInstallerModelAsync(InstallerUpdateViewModel installerUpdateViewModel, System.Threading.CancellationToken cancellationToken);

        //UpdateAsync an installer
        Task<Sdk.InstallResult> UpdateAsync(InstallerUpdateViewModel installerUpdateViewModel, System.Threading.CancellationToken cancellationToken);

        //DownloadAsync
        Task<bool> DownloadAsync(InstallerUpdateViewModel installerUpdateViewModel, System.Threading.CancellationToken cancellationToken);
    }
}
