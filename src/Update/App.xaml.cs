/*
 * The updater's start: reads appsettings.json, builds the services that the windows ask for
 * through CustomWindow.GetService, and opens MainWindow with the culture and isUpdate flag given
 * on the command line.
 */
using System.Net.Http.Handlers;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace TorroRia.Update
{
    public partial class App : Application
    {
        /// <summary>
        /// The services shared by the windows
        /// </summary>
        public static IServiceProvider Services { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            // One handler in the "Download" pipeline, built once, so that UpdateService hears its
            // progress events.
            var progressHandler = new ProgressMessageHandler();
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddSingleton(progressHandler);
            services.AddHttpClient("Download")
                .AddHttpMessageHandler(() => progressHandler)
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<InstallerUpdateViewModel>();
            Services = services.BuildServiceProvider();

            var language = e.Args.Length > 0 ? e.Args[0] : "en-US";
            var isUpdate = e.Args.Length > 1 ? e.Args[1] : "0";
            new MainWindow(language, isUpdate).Show();
        }
    }
}
