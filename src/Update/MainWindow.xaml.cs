/*
 * Runs one update pass for an installer and then hands off to it. The constructor picks the UI
 * culture, and Window_Loaded binds the view model and starts Load. Load asks IUpdateService for
 * the package state, installs when the package is missing or upgradable, and launches the
 * installer, which ends this process. Results and errors appear through the flags and text on the
 * shared InstallerUpdateViewModel. The XAML uses UpdateError to show the Close button and
 * IsNetError to show Retry, and Retry runs Load again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TorroRia.Sdk;
using TorroRia.Sdk.Shared.Utils;
using TorroRia.Update;
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace TorroRia.Update
{
    public partial class MainWindow : CustomWindow
    {
        /// <summary>
        /// 用于更新界面的ViewModel
        /// </summary>
        private InstallerUpdateViewModel _installerUpdateViewModel;

        private IConfiguration _configuration;

        /// <summary>
        /// "0" means the language is read from configuration; any other value keeps the language
        /// passed in by the caller.
        /// </summary>
        private string _isUpdate = "0";

        private string _language = "en-US";
        

        /// <summary>
        /// 主窗口构造函数
        /// </summary>
        /// <param name="language"></param>
        /// <param name="isUpdate"></param>
        public MainWindow(string language, string isUpdate)
        {
            _isUpdate = isUpdate;
            _language = language;
            // Resolved before the culture check because GetCulture reads _configuration.
            _configuration = this.GetService<IConfiguration>();
            _installerUpdateViewModel = this.GetService<InstallerUpdateViewModel>();
            if (_isUpdate.Equals("0")) {
                _language = this.GetCulture();
            }
            // Runs before any Lang text is read in Window_Loaded, so the strings follow the chosen
            // culture.
            this.SetCulture(_language);
            InitializeComponent();
        }

        /// <summary>
        /// 主窗口加载事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "Start to init page, isUpdate:" + _isUpdate);
            #region 设置MainWindowViewModel
            // Set before DataContext so the first binding pass already shows the opening tip.
            _installerUpdateViewModel.Description = Lang.Installer_Update_Des_tip1;
            DataContext = _installerUpdateViewModel;
            #endregion
            // Load is async void and returns at its first await, so "End init page" is logged
            // before the update finishes.
            Load();
            LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "End init page");
        }

        private async void Load()
        {
            try
            {
                var service = this.GetService<IUpdateService>();
                LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "Start Loading ");
                // A null response counts as a network failure and goes to the else branch, which
                // offers Retry.
                var response = await service.GetInstallerModelAsync(_installerUpdateViewModel, CancellationToken.None);
                if (response != null)
                {
                    LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, $"End GetInstallerModelAsync , Status:{response.Status};version:{response.Version}; NewVersion:{response.NewVersion}");
                    // Only these two statuses install. Any other status skips the install and goes
                    // straight to launching the installer at ExecutablePath.
                    switch (response.Status)
                    {
                        case PackageStatus.Upgradable:
                        case PackageStatus.Available:
                            var langPrefix = CommonUtils.GetLanguagePrefix(_language);
                            // With a prefix "en", the folder would be "en-Installer" under the x86
                            // program files directory.
                            var folderName = langPrefix + "-Installer";
                            response.LanguagePrefix = langPrefix;
                            response.InstalledDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SnapDevelop", folderName);
                            LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "InstalledDir: " + response.InstalledDir);
                            // Assigned before UpdateAsync so the install target travels with the
                            // view model the service receives.
                            _installerUpdateViewModel.InstallerModel = response;
                            // Task.Run keeps the update off the UI thread. After the await, the
                            // code resumes on the UI thread, so the view model updates below run
                            // there.
                            var installResult = await Task.Run(() => service.UpdateAsync(_installerUpdateViewModel, CancellationToken.None));
                            // 更新失败后，继续进行前，需要判断前一步是否成功了
                            if (installResult.IsSuccessed)   // 升级成功
                            {
                                _installerUpdateViewModel.Description = Lang.Installer_Update_Install_Finish;
                            }
                            else  // 失败后，提示界面信息，关闭程序
                            {
                                _installerUpdateViewModel.Description = Lang.Installer_Update_Install_Fail;
                                _installerUpdateViewModel.ErrorMessage = Lang.Installer_Update_Update_Fail;
                                _installerUpdateViewModel.UpdateError = true;
                                _installerUpdateViewModel.IsOtherError = true;
                                // Leaves the failure text on screen for five seconds. Exit then
                                // ends the process, so the launch code after the switch never runs
                                // on failure.
                                await Task.Delay(5000);
                                Environment.Exit(0);
                            }
                            break;
                    }
                    // Keeps the finish text visible for 300 ms before it is replaced.
                    await Task.Delay(300);
                    _installerUpdateViewModel.Description= Lang.Installer_Update_Start_Installer;

                    var installerExePath = response.ExecutablePath;
                    LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "Begin to run installer, installerExePath:" + installerExePath + " ");
                    if (File.Exists(installerExePath))
                    {
                        LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "Prepare to exit update program ");
                        // Each argument is quoted. For example, language "en-US", version "2.1"
                        // and id "7" give "install" "en-US" "2.1" "7".
                        string paras = $"\"install\" \"{_language}\" \"{response.NewVersion}\" \"{response.Id}\"";
                        StartInstaller(installerExePath, paras);
                    }
                    else
                    {
                        // With no installer file present, the process ends silently with exit code
                        // 0.
                        Environment.Exit(0);
                    }
                    LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, "End Load");
                }
                else
                {
                    // Setting both UpdateError and IsNetError shows the message together with the
                    // Retry and Close buttons.
                    _installerUpdateViewModel.ErrorMessage = Lang.Installer_Update_Error_Network;
                    _installerUpdateViewModel.UpdateError = true;
                    _installerUpdateViewModel.IsNetError = true;
                }

            }
            catch (Exception ex)
            {
                // Only Close is shown here because IsNetError stays false. The localized text is a
                // format string that receives ex.Message.
                _installerUpdateViewModel.ErrorMessage = string.Format(Lang.Installer_Update_Update_Error, ex.Message);
                _installerUpdateViewModel.UpdateError = true;
                _installerUpdateViewModel.IsOtherError = true;
                LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, $"Update happen exception, detail:{ex}");
            }
        }

        /// <summary>
        /// Starts the installer through the shell with its own folder as working directory, then
        /// ends this process once Start reports a new process. If that throws, the exception is
        /// logged and a process that was started and still runs is killed.
        /// </summary>
        public void StartInstaller(string installpath, string paras)
        {
            var process = new Process();
            var started = false;
            try
            {
                string workingDir= Path.GetDirectoryName(installpath);
                process.StartInfo.FileName = installpath;
                process.StartInfo.Arguments = paras;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.WorkingDirectory = workingDir;
                LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, GetProcessInfoUtils.toString(process.StartInfo));
                started = process.Start();
                if (started)
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                LogUtil.WriteLog(typeof(MainWindow), MethodBase.GetCurrentMethod().Name, $"An exception occurred while executing in method, detail:{ex}");
                if (started && !process.HasExited) process.Kill();
            }
        }

        /// <summary>
        /// The window has no system title bar, so the 32-pixel top row acts as the drag handle.
        /// DragMove is valid only while the left button is down.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Clears the error text and the flags behind the message and Retry button, then runs the
        /// whole Load sequence again.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
           
            _installerUpdateViewModel.ErrorMessage = "";
            _installerUpdateViewModel.UpdateError =false;
            _installerUpdateViewModel.IsNetError =false;
            Load();
        }

        private void Button_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sets the default culture for threads created later and for Lang. An unknown or null name
        /// makes the CultureInfo constructor throw, which is logged, and the current settings stay
        /// unchanged.
        /// </summary>
        private void SetCulture(string culture)
        {
            try
            {
                CultureInfo cultureInfo = new CultureInfo(culture);
                CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                Lang.Culture = cultureInfo;
            }catch (Exception ex) { LogUtil.WriteLog(typeof(App), MethodBase.GetCurrentMethod().Name, ex.Message); }  
        }

        /// <summary>
        /// A missing "Language" key yields null rather than an exception. The "en-US" fallback
        /// applies only when reading the configuration throws.
        /// </summary>
        private string GetCulture()
        {
            try
            {
                return _configuration.GetSection("Language").Value;
            }
            catch (Exception ex)
            {
                LogUtil.WriteLog(typeof(App), MethodBase.GetCurrentMethod().Name, ex.Message);
                return "en-US";
            }
        }
    }
}
