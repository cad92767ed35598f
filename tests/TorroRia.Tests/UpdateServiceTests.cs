/*
 * Runs UpdateService against an in-process HttpMessageHandler in place of a network. Each test
 * sets Server.Answer by request path, then checks the package-list query, the error message when
 * the server fails, download with progress, MD5 checking and unpacking, a full update into
 * InstalledDir and the version status. Packages are built on the fly as zips with an
 * Installer.nuspec whose md5 covers the lib files. Each test instance gets its own GUID folder
 * under the system temp path.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Handlers;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroRia.Update;

namespace TorroRia.Tests;

public class UpdateServiceTests
{
    /// <summary>Answers the service's requests inside the test.</summary>
    private class Server : HttpMessageHandler
    {
        /// <summary>
        /// Each request's path and query is recorded, so a test can check the exact URL the service
        /// built.
        /// </summary>
        public List<string> Requests { get; } = new();
        /// <summary>
        /// The default answer is 404, so any request a test does not set up gets a failure status.
        /// </summary>
        public Func<string, HttpResponseMessage> Answer { get; set; } = _ => new HttpResponseMessage(HttpStatusCode.NotFound);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.PathAndQuery);
            // The answer is chosen by AbsolutePath, without the query string, while Requests keeps
            // the query.
            return Task.FromResult(Answer(request.RequestUri.AbsolutePath));
        }
    }

    /// <summary>Opens the service's protected steps.</summary>
    private class OpenUpdateService(IConfiguration configuration, IHttpClientFactory factory, ProgressMessageHandler handler)
        : UpdateService(configuration, factory, handler)
    {
        /// <summary>
        /// Makes the protected GetInstallerAsync and GetInstallStatus reachable from the tests,
        /// with no cancellation.
        /// </summary>
        public Task<IReadOnlyList<InstallerModel>> ListAsync(InstallerUpdateViewModel model) => GetInstallerAsync<InstallerModel>(model, CancellationToken.None);
        public PackageStatus StatusOf(InstallerModel model) => GetInstallStatus(model);
    }

    private readonly Server _server = new();
    private readonly OpenUpdateService _service;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "torroria-tests", Guid.NewGuid().ToString());

    public UpdateServiceTests()
    {
        // Built as App builds it, with the server answered here.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["UpdateUrl"] = "http://localhost/", ["Version"] = "1.0.0", ["From"] = "tests"
        }).Build();
        // The service and the Download client's pipeline share this one ProgressMessageHandler
        // instance.
        var progressHandler = new ProgressMessageHandler();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton(progressHandler);
        // Every Download client sends to _server, and the infinite lifetime stops the factory from
        // rotating and disposing handlers, so _server and its Requests list last the whole test.
        services.AddHttpClient("Download")
            .ConfigurePrimaryHttpMessageHandler(() => _server)
            .AddHttpMessageHandler(() => progressHandler)
            .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
        services.AddSingleton<OpenUpdateService>();
        _service = services.BuildServiceProvider().GetRequiredService<OpenUpdateService>();
        Directory.CreateDirectory(_folder);
    }

    /// <summary>
    /// Lowercase hex, the form the md5 field of these manifests holds.
    /// </summary>
    private static string Md5(byte[] bytes) => Convert.ToHexStringLower(MD5.HashData(bytes));

    /// <summary>A package whose manifest md5 covers the given lib files, with the first file's content then changed when asked.</summary>
    private string MakePackage(Dictionary<string, string> libFiles, bool changeAfterHashing = false)
    {
        // Only file contents are hashed, not names, and the hashes are sorted, so the order of
        // libFiles does not matter.
        var hashes = libFiles.Values.Select(v => Md5(System.Text.Encoding.UTF8.GetBytes(v))).OrderBy(h => h);
        // The manifest md5 is the MD5 of the sorted hashes, each followed by Environment.NewLine:
        // for files a and b it hashes hash(a)+NL+hash(b)+NL.
        var md5 = Md5(System.Text.Encoding.UTF8.GetBytes(string.Concat(hashes.Select(h => h + Environment.NewLine))));
        var path = Path.Combine(_folder, Guid.NewGuid() + ".nupkg");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The manifest sits at the zip root with no namespace and declares id Installer, version
        // 2.0.0 and type SDSDK-INSTALLER.
        using (var writer = new StreamWriter(archive.CreateEntry("Installer.nuspec").Open()))
            writer.Write($"""<package><metadata><id>Installer</id><version>2.0.0</version><packageTypes><packageType name="SDSDK-INSTALLER" /></packageTypes><md5>{md5}</md5></metadata></package>""");
        foreach (var (name, content) in libFiles)
        {
            using var writer = new StreamWriter(archive.CreateEntry("lib/" + name).Open());
            // Adding "!" after hashing makes the manifest md5 stale for every lib file, which
            // CheckMd5 must then refuse.
            writer.Write(changeAfterHashing ? content + "!" : content);
        }
        return path;
    }

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    [Fact]
    public async Task GetInstallerAsync_ReadsThePackageListOfTheServer()
    {
        _server.Answer = _ => Ok("""[{"id":"Installer","title":"Setup","version":"2.0.0","zipBytes":12}]"""u8.ToArray());

        var list = await _service.ListAsync(new InstallerUpdateViewModel());

        // The service is expected to ask for SDSDK-INSTALLER packages matching the configured
        // Version 1.0.0.
        Assert.Equal("/api/v3/product/getpackages?packageType=SDSDK-INSTALLER&version=1.0.0", Assert.Single(_server.Requests));
        var installer = Assert.Single(list);
        Assert.Equal(("Installer", "Setup", "2.0.0", 12L), (installer.Id, installer.Title, installer.Version, installer.ZipBytes));
    }

    [Fact]
    public async Task GetInstallerModelAsync_GivesNullAndTheNetworkMessageWhenTheServerFails()
    {
        _server.Answer = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        var model = new InstallerUpdateViewModel();

        Assert.Null(await _service.GetInstallerModelAsync(model, CancellationToken.None));
        // The failure is expected to be reported through the view model's ErrorMessage, with null
        // returned instead of an exception.
        Assert.Equal(string.Format(Lang.Installer_Update_Error_Network, Lang.Installer_Update_Title), model.ErrorMessage);
    }

    [Fact]
    public async Task DownloadAsync_StoresTheNewVersionWithProgressAndFailsOnAMissingPackage()
    {
        var body = File.ReadAllBytes(MakePackage(new() { ["a.txt"] = "a" }));
        // Only this exact id/version/file path gets the package, so the later 3.0.0 request gets
        // 404.
        _server.Answer = path => path == "/v3/package/Installer/2.0.0/Installer.2.0.0.nupkg" ? Ok(body) : new HttpResponseMessage(HttpStatusCode.NotFound);
        var installer = new InstallerModel { Id = "Installer", Version = "1.0.0", NewVersion = "2.0.0", Status = PackageStatus.Upgradable, DownloadDir = _folder };
        var model = new InstallerUpdateViewModel { InstallerModel = installer, TotalSize = body.Length };

        Assert.True(await _service.DownloadAsync(model, CancellationToken.None));
        // The download is expected to be saved as Id.NewVersion.sdx in DownloadDir, not under the
        // .nupkg name.
        Assert.Equal(Path.Combine(_folder, "Installer.2.0.0.sdx"), installer.FullPath);
        Assert.Equal(body, File.ReadAllBytes(installer.FullPath));
        // TotalSize equals the body length, so a complete download is expected to report exactly
        // 100.
        Assert.Equal(100, model.DownloadProgress);

        installer.NewVersion = "3.0.0";
        // Changing NewVersion alone moves the request to a path that gets 404, and DownloadAsync
        // is expected to return false rather than throw.
        Assert.False(await _service.DownloadAsync(model, CancellationToken.None));
    }

    [Fact]
    public void CheckMd5_AcceptsAMatchingPackageAndRefusesAChangedOrClimbingOne()
    {
        var unpack = Path.Combine(_folder, "unpack");

        // The same unpack folder is used for all three calls, and sub/b.txt shows that nested lib
        // paths are kept when unpacking.
        Assert.True(_service.CheckMd5(MakePackage(new() { ["a.txt"] = "a", ["sub/b.txt"] = "b" }), unpack));
        Assert.True(File.Exists(Path.Combine(unpack, "sub", "b.txt")));
        Assert.False(_service.CheckMd5(MakePackage(new() { ["a.txt"] = "a" }, changeAfterHashing: true), unpack));
        // A lib entry named ../../escaped.txt points outside the lib folder, so the check must
        // refuse it and no escaped.txt may appear in _folder.
        Assert.False(_service.CheckMd5(MakePackage(new() { ["../../escaped.txt"] = "x" }), unpack));
        Assert.False(File.Exists(Path.Combine(_folder, "escaped.txt")));
    }

    [Fact]
    public async Task UpdateAsync_InstallsTheLibFilesAndClearsTheTemporaryFiles()
    {
        // Makes sure a Temp environment variable exists before the update runs, taking the system
        // temp path when it is absent.
        Environment.SetEnvironmentVariable("Temp", Environment.GetEnvironmentVariable("Temp") ?? Path.GetTempPath());
        var body = File.ReadAllBytes(MakePackage(new() { ["Installer.exe"] = "exe", ["sub/c.txt"] = "c" }));
        // Every path gets the same package here, whatever the service requests.
        _server.Answer = _ => Ok(body);
        var installer = new InstallerModel
        {
            Id = "Installer", Version = "2.0.0", NewVersion = "2.0.0", Status = PackageStatus.Available, ZipBytes = body.Length,
            DownloadDir = _folder, LanguagePrefix = "en", InstalledDir = Path.Combine(_folder, "installed")
        };

        // One call is expected to download, check and unpack, copy the lib files with their sub
        // folders into InstalledDir, and then delete both the downloaded file and UnzipPath.
        await _service.UpdateAsync(new InstallerUpdateViewModel { InstallerModel = installer }, CancellationToken.None);

        Assert.Equal("exe", File.ReadAllText(Path.Combine(installer.InstalledDir, "Installer.exe")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(installer.InstalledDir, "sub", "c.txt")));
        Assert.False(File.Exists(installer.FullPath));
        Assert.False(Directory.Exists(installer.UnzipPath));
    }

    [Fact]
    public void GetInstallStatus_ComparesTheServerVersionWithTheInstalledOne()
    {
        Assert.Equal(PackageStatus.Upgradable, _service.StatusOf(new InstallerModel { Version = "1.0.0", NewVersion = "1.1.0" }));
        Assert.Equal(PackageStatus.Installed, _service.StatusOf(new InstallerModel { Version = "1.1.0", NewVersion = "1.1.0" }));
        // With no NewVersion the installer counts as Available, not Installed.
        Assert.Equal(PackageStatus.Available, _service.StatusOf(new InstallerModel { Version = "1.1.0" }));
    }
}
