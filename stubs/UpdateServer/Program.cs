/*
 * Stand-in for the update server, which can't be had here. It serves the .nupkg files of one
 * folder (--packages DIR; by default the packages folder beside it) on the two routes that the
 * updater calls, bound to localhost (--urls to change it). Everything it answers is read from the
 * packages' manifests.
 */
using System.IO.Compression;
using NuGet.Versioning;
using TorroRia.Sdk;

var builder = WebApplication.CreateBuilder(args);
var folder = Path.GetFullPath(builder.Configuration["packages"] ?? Path.Combine(builder.Environment.ContentRootPath, "packages"));
var app = builder.Build();

app.MapGet("/api/v3/product/getpackages", (string packageType, string? version) =>
{
    NuGetVersion.TryParse(version, out var asked);
    return ReadPackages()
        .Where(p => p.Metadata.PackageTypes.Contains(packageType, StringComparer.OrdinalIgnoreCase))
        .Where(p => asked == null || !VersionRange.TryParse(p.Metadata.CompatibleVersion ?? "", out var range) || range.Satisfies(asked))
        .OrderByDescending(p => NuGetVersion.Parse(p.Metadata.Version))
        .Select(p => new { id = p.Metadata.Id, title = p.Metadata.Title, version = p.Metadata.Version, zipBytes = new FileInfo(p.Path).Length });
});

app.MapGet("/v3/package/{id}/{version}/{file}", (string id, string version) =>
{
    var package = ReadPackages().FirstOrDefault(p =>
        string.Equals(p.Metadata.Id, id, StringComparison.OrdinalIgnoreCase) && p.Metadata.Version == version);
    return package.Path == null ? Results.NotFound() : Results.File(package.Path, "application/octet-stream");
});

app.Run(builder.Configuration["urls"] ?? "http://localhost:5080");

IEnumerable<(string Path, PackageMetadata Metadata)> ReadPackages()
{
    if (!Directory.Exists(folder))
        yield break;
    foreach (var path in Directory.GetFiles(folder, "*.nupkg"))
    {
        using var archive = ZipFile.OpenRead(path);
        var nuspec = archive.Entries.FirstOrDefault(e => !e.FullName.Contains('/') && e.FullName.EndsWith(".nuspec"));
        if (nuspec == null)
            continue;
        using var stream = nuspec.Open();
        yield return (path, PackageMetadata.Load(stream));
    }
}
