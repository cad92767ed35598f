/*
 * Downloads and installs the installer package from the update server. GetInstallerModelAsync
 * fetches the package list, keeps the first entry, and compares its version with the registry
 * entry to set Status, Version and NewVersion; UpdateAsync then reads those fields from the view
 * model's InstallerModel. UpdateAsync checks that the installed copy isn't running, downloads the
 * package with up to four attempts, and verifies it by extracting its lib entries to a temp folder
 * and matching an MD5 over their hashes. It then copies that folder over InstalledDir, writes the
 * registry entries, and finally deletes the temp files.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Handlers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using TorroRia.Sdk;
using TorroRia.Sdk.Shared.Utils;
using TorroRia.Update.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using NuGet.Versioning;

namespace TorroRia.Update;

public partial class UpdateService : IUpdateService
{
    /// <summary>
    /// This base URL is joined directly with "v3/..." and "api/v3/...", so it must end with its own
    /// slash for the URLs to form.
    /// </summary>
    private readonly string _updateUrl;
    /// <summary>
    /// The updater's own version, sent as the version query when listing installer packages.
    /// </summary>
    private readonly string _version;
    /// <summary>
    /// The "From" setting, written as the distributor flag only on a fresh install.
    /// </summary>
    private readonly string _flag;
    /// <summary>
    /// The named "Download" client, whose pipeline holds the same handler injected as
    /// _progressMessageHandler, so subscribing to that handler reports this client's transfers.
    /// </summary>
    private readonly HttpClient _client;
    private readonly ProgressMessageHandler _progressMessageHandler;
    /// <summary>
    /// Case-insensitive names let the server's JSON fill the model's properties whatever their
    /// casing.
    /// </summary>
    private readonly JsonSerializerOptions _options;
    /// <summary>
    /// One timer per service nudges progress while the package is verified; InitTimer replaces it
    /// and DownloadAndCheckAsync disposes it.
    /// </summary>
    private Timer _timer;

    public UpdateService(IConfiguration configuration, IHttpClientFactory httpClientFactory, ProgressMessageHandler handler)
    {
        _updateUrl = configuration.GetSection("UpdateUrl").Value;
        _version = configuration.GetSection("Version").Value;
        _flag = configuration.GetSection("From").Value;
        _client = httpClientFactory.CreateClient("Download");
        _progressMessageHandler = handler;
        _options = new JsonSerializerOptions
        {
            IgnoreReadOnlyFields = true,
            IgnoreReadOnlyProperties = true,
            PropertyNameCaseInsensitive = true
        };
    }

    public async Task<InstallerModel?> GetInstallerModelAsync(InstallerUpdateViewModel installerUpdateViewModel, CancellationToken cancellationToken)
    {
        // Only the first package in the list is used; an empty list gives null, and
        // GetInstallerAsync also returns an empty list when the request fails.
        var result = await GetInstallerAsync<InstallerModel>(installerUpdateViewModel, cancellationToken);
        if (result.Count>0)
        {
            var model = result[0];
            UpdateMetadata(model);
            return model;
        } 
        return null;
    }
    /// <summary>
    /// The steps run in a fixed order and each gates the next: running check, download with verify,
    /// copy to InstalledDir, install registry entries, then distributor flag. The copy is the first
    /// step that writes into InstalledDir.
    /// </summary>
    public async Task<InstallResult> UpdateAsync(InstallerUpdateViewModel installerUpdateViewModel, CancellationToken cancellationToken)
    {
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Start executing UpdateAsync");
        // If Installer.exe in an installed copy is locked, the running result code is returned
        // before anything is downloaded.
        if (!CheckInstallBefore(installerUpdateViewModel.InstallerModel))
            return new InstallResult(false, ResultCode.RESULT_CODE_ERROR_UPGRADE_SNAP_RUNNING);
        installerUpdateViewModel.TotalSize = GetTotalSize(installerUpdateViewModel.InstallerModel);
        // The estimate grows by 40% so the byte count alone never fills the bar: with ZipBytes of
        // 100,000,000, TotalSize becomes 140,000,000 and a full download reports about 71%,
        // leaving the rest to the timer and the later steps.
        installerUpdateViewModel.TotalSize += (long)(installerUpdateViewModel.TotalSize * 0.4);
        try
        {
            if (!await DownloadAndCheckAsync(installerUpdateViewModel, cancellationToken))
            {
                installerUpdateViewModel.Description = Lang.Installer_Update_Download_Fail;
                // A failed download shares this result code with every later failed step; only an
                // exception gives a different code.
                return new InstallResult(false, ResultCode.RESULT_CODE_ERROR_PRODUCT_UNINSTALL_FAIL);
            }
            // Progress jumps to 80 only when nothing has moved it off zero.
            if (installerUpdateViewModel.DownloadProgress==0)
                installerUpdateViewModel.DownloadProgress = 80;
            installerUpdateViewModel.Description = Lang.Installer_Update_Download_Success;
            var sdxPath = installerUpdateViewModel.InstallerModel.FullPath;
            if (!string.IsNullOrWhiteSpace(sdxPath) && File.Exists(sdxPath))
            {
                installerUpdateViewModel.Description = Lang.Installer_Update_Begin_Unpack;
                // This overload copies the folder that CheckMd5 already extracted into UnzipPath,
                // not the package file itself.
                if (UnZip(installerUpdateViewModel.InstallerModel, installerUpdateViewModel.InstallerModel.InstalledDir))
                {
                    installerUpdateViewModel.DownloadProgress = 95;
                    installerUpdateViewModel.Description = Lang.Installer_Update_End_Unpack;
                    await Task.Delay(200);
                    // Because of the && order, the distributor flag is written only after the
                    // install entries succeed.
                    if (this.Register(installerUpdateViewModel)&&WriteDistributorFlag(installerUpdateViewModel.InstallerModel))
                    {
                        installerUpdateViewModel.Description = Lang.Installer_Update_Install_Finish;
                        installerUpdateViewModel.DownloadProgress = 100;
                        return new InstallResult(true, ResultCode.RESULT_CODE_SUCCESS);
                    }
                }
            }
            return new InstallResult(false, ResultCode.RESULT_CODE_ERROR_PRODUCT_UNINSTALL_FAIL);
        }
        catch (Exception e)
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, $"Execute UpdateAsync ,exception:{e}");
            // Cancellation is told apart by the token's state rather than by the exception type.
            return new InstallResult(false, cancellationToken.IsCancellationRequested ? ResultCode.RESULT_CODE_ERROR_USER_CANCEL_DOWNLOAD : ResultCode.RESULT_CODE_ERROR_PRODUCT_INSTALL_FAIL);
        }
        finally
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "End execution UpdateAsync ");
            // The finally runs after every return, including success, so the downloaded package
            // and the extracted folder are removed whatever the result; ClearFile only logs its
            // own failures.
            await Task.Run(() => ClearFile(installerUpdateViewModel.InstallerModel));
        }
    }

    private void ClearFile(InstallerModel installerModel)
    {
        try
        {
            if (Directory.Exists(installerModel.UnzipPath))
                Directory.Delete(installerModel.UnzipPath, true);
            if (File.Exists(installerModel.FullPath))
                File.Delete(installerModel.FullPath);
        }
        catch (Exception e)
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, $"Execute ClearFile ,exception:{e}");
        }
    }

    /// <summary>
    /// Retries recurse with RetryTime as the counter: starting from 0, attempts run at 0, 1, 2 and
    /// 3, and the call made with 4 returns false, so there are at most four downloads. A verify
    /// failure counts as a failed attempt, and CheckMd5 deletes the bad file first so that the next
    /// DownloadAsync fetches it again.
    /// </summary>
    private async Task<bool> DownloadAndCheckAsync(InstallerUpdateViewModel installerUpdateViewModel, CancellationToken cancellationToken)
    {
        bool result = false;
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, $"The current retry times:{installerUpdateViewModel.RetryTime} ");
        if(installerUpdateViewModel.RetryTime>3)
            return false;
        if (!await DownloadAsync(installerUpdateViewModel, cancellationToken))
        {
            installerUpdateViewModel.RetryTime++;
            result = await DownloadAndCheckAsync(installerUpdateViewModel, cancellationToken);
        }
        else
        {
            installerUpdateViewModel.Description = Lang.Installer_Update_Update_Verify_Start;
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Start verifying MD5");
            if (!CheckMd5(installerUpdateViewModel.InstallerModel))
            {
                installerUpdateViewModel.RetryTime++;
                result = await DownloadAndCheckAsync(installerUpdateViewModel, cancellationToken);
            }
            else
            {
                result = true;
                installerUpdateViewModel.Description = Lang.Installer_Update_Update_Verify_End;
                await Task.Delay(200);
            }
            // Stops the timer that DownloadAsync started once the verify outcome, or the nested
            // retry, is settled, so progress stops creeping.
            _timer?.Dispose();
        }
        return result;
    }
    public async Task<bool> DownloadAsync(InstallerUpdateViewModel installerUpdateViewModel, CancellationToken cancellationToken)
    {
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Begin DownloadAsync ");
        var installerModel = installerUpdateViewModel.InstallerModel;
        var version = installerModel.Version;
        // An upgradable package is fetched at the server's version; any other is fetched at
        // Version as CheckStatus left it.
        if (installerModel.Status == PackageStatus.Upgradable)
            version = installerModel.NewVersion;
        bool result = true;
        // With no version, nothing is fetched and FullPath is left as it was, yet the method still
        // reports true and starts the timer.
        if (!string.IsNullOrWhiteSpace(version))
        {
            if (!Directory.Exists(installerModel.DownloadDir))
                Directory.CreateDirectory(installerModel.DownloadDir);
            var filename = installerModel.Id + "." + version + ".sdx";
            var path = Path.Combine(installerModel.DownloadDir, filename);
            // A first attempt reuses a file already at this path, but a retry deletes it, so a
            // file left by a failed or partial attempt is fetched again.
            if (installerUpdateViewModel.RetryTime > 0 && File.Exists(path))
                File.Delete(path);
            if (!File.Exists(path))
            {
                EventHandler<HttpProgressEventArgs> progressHandler = (sender, e) =>
                {
                    // Only the first attempt updates progress, as a share of the inflated
                    // TotalSize: 50,000,000 bytes of 140,000,000 gives 35.
                    if (installerUpdateViewModel.RetryTime==0)
                        installerUpdateViewModel.DownloadProgress = (int)((double)e.BytesTransferred / installerUpdateViewModel.TotalSize * 100);
                };
                try
                {
                    // The handler is shared by the whole "Download" pipeline, so it is attached
                    // only for this request and detached in the finally.
                    _progressMessageHandler.HttpReceiveProgress += progressHandler;
                    // The package is fetched in .nupkg form from the package path and saved under
                    // the .sdx name.
                    var url = $"{_updateUrl}v3/package/{installerModel.Id}/{version}/{installerModel.Id}.{version}.nupkg";
                    LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Download Url:" + url);
                    using (var stream = await _client.GetStreamAsync(url, cancellationToken))
                    {
                        using (var file = File.Create(path))
                        {
                            await stream.CopyToAsync(file, cancellationToken);
                            await file.FlushAsync(cancellationToken);
                            // FullPath is set only once the whole stream has been copied and
                            // flushed.
                            installerModel.FullPath = path;
                        }
                    }
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, $"Execute DownloadAsync ,exception:{e}");
                    result = false;
                }
                finally
                {
                    _progressMessageHandler.HttpReceiveProgress -= progressHandler;
                }
            }
            else
            {
                // A reused file skips the transfer, so progress is set straight to 70.
                installerUpdateViewModel.DownloadProgress = 70;
                installerModel.FullPath = path;
            }

        }
        if (result)
        {
            // The timer starts only after a successful download and covers the slow verify that
            // follows.
            InitTimer(installerUpdateViewModel);
        }
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, $"End DownloadAsync. result:{result} ");
        return result;
    }
    /// <summary>
    /// Returns false when UnzipPath doesn't exist. Otherwise the destination is deleted outright
    /// before the copy, so any files in it that the package lacks are gone afterwards.
    /// </summary>
    protected bool UnZip(PackageModel package, string destDirectoryName)
    {
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Begin UnZip ");
        try
        {
            if (Directory.Exists(package.UnzipPath))
            {
                if (Directory.Exists(destDirectoryName))
                    Directory.Delete(destDirectoryName, true);
                FileUtils.DirectoryCopy(package.UnzipPath, destDirectoryName, true, true);
                return true;
            }
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "End UnZip ");
            return false;
        }
        catch (Exception e)
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Fail to Unzip, detail:" + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Extracts a package: the manifest goes to {Id}.sdxmanifest, and each lib/ entry goes to the
    /// same relative path with "lib/" stripped. It returns false when no .nuspec is found or its
    /// type is Install. The destination is emptied first, and an entry that resolves outside it
    /// makes EnsureInsideDirectory throw to the caller.
    /// </summary>
    protected bool UnZip(string sdxPath, string destDirectoryName)
    {
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Begin UnZip ");

        var result = false;
        using (var archive = ZipFile.OpenRead(sdxPath))
        {
            ZipArchiveEntry? entry = null;
            var lib = new List<ZipArchiveEntry>();
            foreach (var zipEntry in archive.Entries)
            {
                if (zipEntry.FullName.StartsWith("lib/"))
                {
                    lib.Add(zipEntry);
                    // Entries under lib/ are never taken as the manifest; among the remaining
                    // entries, the last .nuspec seen wins.
                    continue;
                }
                if (Path.GetExtension(zipEntry.Name) == ".nuspec")
                {
                    entry = zipEntry;
                }
            }
            if (entry != null)
            {
                using (var stream = entry.Open())
                {
                    var nugetPackage = PackageMetadata.Load(stream);
                    if (nugetPackage.PackageType != PackageMetadata.SdxPackageTypes.Install)
                    {
                        var directory = new DirectoryInfo(destDirectoryName);
                        if (!directory.Exists)
                            directory.Create();
                        else FileUtils.DeleteAll(directory);
                        //copy nuspec file
                        var nuspecPath = Path.Combine(directory.FullName, nugetPackage.Id + ".sdxmanifest");
                        EnsureInsideDirectory(directory.FullName, nuspecPath);
                        entry.ExtractToFile(nuspecPath, true);
                        //copy lib
                        foreach (var zipArchiveEntry in lib)
                        {
                            // Substring(4) removes the "lib/" prefix, so "lib/x/a.dll" lands at
                            // {dest}/x/a.dll.
                            var fullName = zipArchiveEntry.FullName.Substring(4);
                            var entryPath = Path.Combine(destDirectoryName, fullName);
                            EnsureInsideDirectory(destDirectoryName, entryPath);
                            var file = new FileInfo(entryPath);
                            if (file != null)
                            {
                                if (file.Directory != null && !file.Directory.Exists)
                                    file.Directory.Create();
                            }
                            if (file != null)
                                zipArchiveEntry.ExtractToFile(file.FullName, true);
                        }

                        result = true;
                    }

                }
            }
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "End UnZip ");

            return result;
        }
    }



    /// <summary>
    /// Returns false when InstalledDir is empty or missing, or when the install entry can't be
    /// written. The uninstall entry catches its own errors, so a failure there doesn't change the
    /// result.
    /// </summary>
    public bool Register(InstallerUpdateViewModel installerUpdateViewModel)
    {
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Begin Write Registry");
        var installerModel = installerUpdateViewModel.InstallerModel;
        if (!string.IsNullOrWhiteSpace(installerModel.InstalledDir))
        {
            var path =new DirectoryInfo(installerModel.InstalledDir);
            if(path.Exists)
            {
                try
                {
                    //write install info
                    installerModel.ExecutablePath = Path.Combine(installerModel.InstalledDir,installerModel.Id+".exe");
                    // The install entry is keyed by the fixed product name, the culture's language
                    // and NewVersion's major and minor. It stores NewVersion, the folder of
                    // ExecutablePath, the path itself and Id, and CheckStatus reads these values
                    // back on a later run.
                    CommonUtils.WriteInstallRegistryInfo(installerModel.NewVersion, installerModel.ExecutablePath, Lang.Culture.Name, "SnapDevelop", installerModel.Id);
                    //write uninstall info
                    
                    WriteUninstallRegistryInfo(installerModel);
                    return true;
                }
                catch (Exception e)
                {
                    LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Write Installer Registry error:"+e.Message);
                }
            }
        }
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "End Registry");
        return false;
    }
    public bool WriteDistributorFlag(InstallerModel installerModel)
    {
        try
        {
            // Only a fresh install (Available) gets the flag; an upgrade leaves any existing
            // "From" value untouched.
            if (installerModel.Status == PackageStatus.Available)
            {
                CommonUtils.WriteDistributorFlag(installerModel.NewVersion, Lang.Culture.Name, "SnapDevelop", installerModel.Id, _flag);
            }
            // Status becomes Installed whether or not a flag was written; on an error it stays as
            // it was and false is returned.
            installerModel.Status = PackageStatus.Installed;
            return true;
        }
        catch (Exception e)
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Write Distributor Flag Registry error:"+e.Message);

        }
        return false;
    }
    public void WriteUninstallRegistryInfo(InstallerModel installerModel)
    {
        //write uninstall info
        if (NuGetVersion.TryParse(installerModel.NewVersion, out var newVersion))
        {
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            try
            {
                using var uninstallKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true);
                if (uninstallKey == null) return;

                string version = $"{newVersion.Major}.{newVersion.Minor}";
                string displayName = Lang.Installer_Update_Title;
                using var subKey = uninstallKey.CreateSubKey(displayName, true);
                string iconPath = Path.Combine(installerModel.InstalledDir, installerModel.Id + ".exe");
                subKey.SetValue("DisplayIcon", iconPath); //Application ico
                subKey.SetValue("ProductID", installerModel.Id);
                subKey.SetValue("DisplayName", displayName);
                subKey.SetValue("DisplayVersion", installerModel.NewVersion);
                // Stored in kilobytes as a DWORD, so an InstallSize of 150,000,000 bytes is
                // written as 146,484.
                subKey.SetValue("EstimatedSize", installerModel.InstallSize / 1024, RegistryValueKind.DWord);
                // "d" gives the current culture's short date.
                subKey.SetValue("InstallDate", DateTime.Now.ToString("d"));
                subKey.SetValue("InstallSource", installerModel.InstalledDir);
                subKey.SetValue("Publisher", Lang.INSTALL_PRODUCT_PUBLISHER);
                subKey.SetValue("UninstallString", iconPath + " uninstall");
            }
            catch (Exception e)
            {
                LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, e.Message);
            }
        }
    }

    /// <summary>
    /// Every failure yields an empty list rather than an exception. A non-success status or a
    /// thrown error, cancellation included, sets ErrorMessage, and a thrown error is also logged.
    /// </summary>
    protected async Task<IReadOnlyList<T>> GetInstallerAsync<T>(InstallerUpdateViewModel installerUpdateViewModel, CancellationToken cancellationToken)
    {
        var result = new List<T>();
        var url = $"{_updateUrl}api/v3/product/getpackages?packageType={PackageTypesConstants.INSTALLER}&version={_version}";
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Begin GetInstallerAsync, url:" + url);
        try
        {
            var response = await _client.GetAsync(url, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);

                // Deserialize gives null for a JSON null body, which is skipped.
                var nugetList = JsonSerializer.Deserialize<List<T>>(content, _options);
                if (nugetList != null)
                    result.AddRange(nugetList);
            }
            else
            {
                installerUpdateViewModel.ErrorMessage = string.Format(Lang.Installer_Update_Error_Network, Lang.Installer_Update_Title);
            }
        }
        catch (Exception e)
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, $"Fail to request data. detail:{e}");
            installerUpdateViewModel.ErrorMessage = string.Format(Lang.Installer_Update_Error_Network, Lang.Installer_Update_Title);
            return result;
        }
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "End GetInstallerAsync ");
        return result;
    }


    private void UpdateMetadata(InstallerModel installerModel)
    {
        // CheckStatus runs first because it may move the server's version into NewVersion; the
        // default below then fills NewVersion only when it is still empty.
        CheckStatus(installerModel);
        if (string.IsNullOrWhiteSpace(installerModel.Title)) installerModel.Title = installerModel.Id;
        if (string.IsNullOrWhiteSpace(installerModel.NewVersion)) installerModel.NewVersion = installerModel.Version;
    }

    protected void CheckStatus(InstallerModel installerModel)
    {
        // On entry, Version holds the server's version. The registry is looked up under that
        // version's major and minor, so an install of 3.1 isn't found when the server offers 3.2,
        // and the package counts as Available. An unparsable Version leaves Status unchanged.
        if (NuGetVersion.TryParse(installerModel.Version, out var version))
        {
            var suffix = $"Installer\\SnapDevelop\\{CommonUtils.GetLanguagePrefix(Lang.Culture.Name)}\\{version.Major}.{version.Minor}";
            var registryPath = CommonUtils.GetInstallerRegistryPath() + suffix;
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using RegistryKey subKey = baseKey.OpenSubKey(registryPath);
            if (subKey == null)
            {
                installerModel.Status = PackageStatus.Available;
                return;
            }
            var versionValue = subKey.GetValue("Version") as string;
            if (versionValue != null)
            {
                // Swapping makes NewVersion the server's version and Version the installed one:
                // server 3.2.5 with registry 3.2.1 gives Upgradable, and server 3.2.1 with
                // registry 3.2.1 gives Installed.
                installerModel.NewVersion = installerModel.Version;
                installerModel.Version = versionValue;
            }

            var installDir = subKey.GetValue("InstallDir") as string;
            if (installDir != null)
                installerModel.InstalledDir = installDir;
            var executablePath = subKey.GetValue("ExecutablePath") as string;
            if (executablePath != null)
            {
                installerModel.ExecutablePath = executablePath;
                // A registered executable that no longer exists counts as not installed, and
                // Version goes back to the server's.
                if (!File.Exists(executablePath))
                {
                    installerModel.Status = PackageStatus.Available;
                    installerModel.Version = installerModel.NewVersion;
                    return;
                }
            }
            // When the key holds no Version, NewVersion keeps what the server's JSON gave it, and
            // an empty value makes the status Available.
            installerModel.Status = GetInstallStatus(installerModel);
        }
    }

    protected PackageStatus GetInstallStatus<T>(T package) where T : InstallerModel
    {
        if (string.IsNullOrWhiteSpace(package.NewVersion))
        {
            return PackageStatus.Available;
        }
        var newVersion = new NuGetVersion(package.NewVersion);
        var version = new NuGetVersion(package.Version);
        // Only a strictly newer server version is Upgradable; an equal or older one is Installed.
        if (newVersion > version)
        {
            return PackageStatus.Upgradable;
        }
        return PackageStatus.Installed;
    }

    private bool CheckInstallBefore(InstallerModel installerModel)
    {
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Begin CheckInstallBefore");
        //if installed,but installer still in runing
        if (installerModel.Status == PackageStatus.Installed && !string.IsNullOrWhiteSpace(installerModel.InstalledDir)&&
            FileUtils.IsFileInUse(Path.Combine(installerModel.InstalledDir, "Installer.exe")))
            return false;
        // This is reached when the package isn't Installed or its Installer.exe isn't locked;
        // CommonUtil.KillProductProcess is then called with InstalledDir even when that is empty.
        CommonUtil.KillProductProcess(installerModel.InstalledDir);
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "End CheckInstallBefore ");
        return true;
    }

    private long GetTotalSize(InstallerModel installerModel)
    {
        // ZipBytes is preferred, then InstallBytes, then the fixed fallback.
        if (installerModel.ZipBytes==0)
        {
            if (installerModel.InstallBytes != 0)
                return installerModel.InstallBytes;
            //for installer.exe. now about 136M
            return 136000000;
        }
       if(installerModel.ZipBytes!=0)
            return installerModel.ZipBytes;
        return 136000000;
    }
    private bool CheckMd5(InstallerModel package)
    {
        // The extraction folder under %Temp% combines LanguagePrefix and Id; storing it in
        // UnzipPath is what lets UnZip copy from it and ClearFile delete it later.
        var path = Path.Combine(Environment.GetEnvironmentVariable("Temp"), "SnapDevelop Installer", package.LanguagePrefix + "-" + package.Id);
        package.UnzipPath = path;
        if (!CheckMd5(package.FullPath, path))
        {
            try
            {
                LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "MD5 result:false, package:" + package.Id);
                // Deleting the bad package makes the next DownloadAsync fetch it again; if the
                // delete fails, FullPath is cleared instead.
                File.Delete(package.FullPath);
            }
            catch (Exception e)
            {
                LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "Fail to delete file:" + package.FullPath + ", detail:" + e);
                package.FullPath = "";
            }
            return false;
        }
        LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "MD5 result:true, package:" + package.Id);
        return true;
    }
    /// <summary>
    /// The destination is deleted and recreated before extraction. The check hashes each extracted
    /// lib file, sorts the lowercase hex hashes, and joins them with AppendLine, which puts a
    /// newline after each one including the last. It then compares the MD5 of that text,
    /// case-sensitively, with the manifest's Md5. A missing manifest, an Install package or any
    /// exception gives false.
    /// </summary>
    public bool CheckMd5(string sdxPath, string destDirectoryName)
    {
        try
        {
            var directory = new DirectoryInfo(destDirectoryName);
            if (directory.Exists)
                directory.Delete(true);
            directory.Create();
            using (var archive = ZipFile.OpenRead(sdxPath))
            {
                ZipArchiveEntry? entry = null;
                var lib = new List<ZipArchiveEntry>();
                foreach (var zipEntry in archive.Entries)
                {
                    if (zipEntry.FullName.StartsWith("lib/"))
                    {
                        lib.Add(zipEntry);
                        continue;
                    }
                    if (Path.GetExtension(zipEntry.Name) == ".nuspec")
                    {
                        entry = zipEntry;
                    }
                }

                if (entry != null)
                {
                    using (var stream = entry.Open())
                    {
                        var nugetPackage = PackageMetadata.Load(stream);
                        if (nugetPackage.PackageType != PackageMetadata.SdxPackageTypes.Install)
                        {
                            var nuspecPath = Path.Combine(directory.FullName, nugetPackage.Id + ".sdxmanifest");
                            EnsureInsideDirectory(directory.FullName, nuspecPath);
                            entry.ExtractToFile(nuspecPath, true);
                            StringBuilder stringBuilder = new StringBuilder();
                            var list = new List<string>();
                            var fileMd5 = new ConcurrentStack<string>();
                            //copy lib
                            foreach (var zipArchiveEntry in lib)
                            {
                                var fullName = zipArchiveEntry.FullName.Substring(4);
                                var desPath = Path.Combine(destDirectoryName, fullName);
                                EnsureInsideDirectory(destDirectoryName, desPath);
                                var file = new FileInfo(desPath);
                                if (file != null)
                                {
                                    if (file.Directory != null && !file.Directory.Exists)
                                        file.Directory.Create();
                                    zipArchiveEntry.ExtractToFile(file.FullName, true);
                                    if (File.Exists(desPath))
                                        list.Add(desPath);
                                }

                            }

                            FileUtils.GetFileMd5(list, fileMd5);
                            // Sorting makes the result independent of entry order in the archive:
                            // hashes "c1…" and "0f…" are always joined as "0f…" then "c1…".
                            foreach (var item in fileMd5.ToList().OrderBy(x => x))
                            {
                                stringBuilder.AppendLine(item);
                            }
                            var dirMD5 = FileUtils.GetStringMd5(stringBuilder.ToString());
                            var ret = dirMD5.Equals(nugetPackage.Md5);
                            if (!ret)
                            {
                                LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "current MD5:" + dirMD5 + ",sdx MD5:" + nugetPackage.Md5 + ",Result:" + ret);
                            }
                            return ret;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogUtil.WriteLog(this.GetType(), MethodBase.GetCurrentMethod()?.Name, "An exception occurred while calculating MD5, the detail:" + e.Message);
            return false;
        }

        return false;
    }
    /// <summary>
    /// Both paths are made absolute and stripped of any trailing separator. The path passes when it
    /// equals the folder or starts with the folder plus a separator, ignoring case. With the folder
    /// C:\t, "C:\t\a.dll" passes, while "C:\t\..\a.dll" (which resolves to C:\a.dll) and
    /// "C:\tx\a.dll" throw IOException.
    /// </summary>
    private static void EnsureInsideDirectory(string directory, string path)
    {
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) &&
            !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Package entry resolves outside the extraction directory: " + path);
    }
    /// <summary>
    /// The timer fires at once and then every 3 seconds, adding 1 until progress reaches 90:
    /// starting from 71 that takes 19 ticks, about 54 seconds. The callback runs on a thread-pool
    /// thread.
    /// </summary>
    private void InitTimer(InstallerUpdateViewModel installerUpdateViewModel)
    {
        _timer?.Dispose();
        _timer = new Timer((x) =>
        {
            if (installerUpdateViewModel.DownloadProgress < 90)
                installerUpdateViewModel.DownloadProgress++;
        });
        _timer.Change(0, 3000);
    }

}
