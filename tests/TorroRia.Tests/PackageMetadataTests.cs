/*
 * Loads a namespaced .nuspec manifest into PackageMetadata and checks every field it reads. It
 * also checks how packageType names map to SdxPackageTypes. A save, reload and second save must
 * keep edited values, write no empty xmlns attribute, and hold each IncludePackages entry once.
 */
using TorroRia.Sdk;

namespace TorroRia.Tests;

public class PackageMetadataTests
{
    /// <summary>
    /// The compatibleVersion value has spaces around it, and Load is expected to give it back
    /// trimmed to [1.0,2.0).
    /// </summary>
    private const string Manifest = """
        <?xml version="1.0" encoding="utf-8"?>
        <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
          <metadata>
            <id>Tools</id>
            <title>Tools title</title>
            <version>1.2.0</version>
            <authors>Ann</authors>
            <description>Some tools</description>
            <isOfflinePack>true</isOfflinePack>
            <compatibleVersion> [1.0,2.0) </compatibleVersion>
            <requireLicenseAcceptance>true</requireLicenseAcceptance>
            <md5>abc</md5>
            <packageTypes><packageType name="SDSDK-WORKLOAD" /></packageTypes>
            <preDependencies><preDependency id="Core" version="1.0.0" /></preDependencies>
            <loadAssemblies><loadAssembly path="lib/tools.dll" /></loadAssemblies>
          </metadata>
        </package>
        """;

    [Fact]
    public void Load_ReadsEveryFieldOfANamespacedManifest()
    {
        var metadata = PackageMetadata.Load(Manifest);

        Assert.Equal(("Tools", "Tools title", "1.2.0", "Ann", "Some tools"), (metadata.Id, metadata.Title, metadata.Version, metadata.Authors, metadata.Description));
        Assert.True(metadata.IsOfflinePack);
        Assert.True(metadata.RequireLicenseAcceptance);
        Assert.Equal("[1.0,2.0)", metadata.CompatibleVersion);
        Assert.Equal("abc", metadata.Md5);
        // SDSDK-WORKLOAD is expected to map to Workload, while PackageTypes still keeps the raw
        // name as written.
        Assert.Equal(PackageMetadata.SdxPackageTypes.Workload, metadata.PackageType);
        Assert.Equal(["SDSDK-WORKLOAD"], metadata.PackageTypes);
        Assert.Equal(("Core", "1.0.0"), (metadata.PreDependencies[0].Id, metadata.PreDependencies[0].Version));
        Assert.Equal(["lib/tools.dll"], metadata.LoadAssemblies);
    }

    [Fact]
    public void Save_KeepsChangedValuesAndEachDependencyOnceWithoutEmptyNamespace()
    {
        var metadata = PackageMetadata.Load(Manifest);
        metadata.Title = "New title";
        metadata.Owners = "Bob";
        metadata.IncludePackages.Add(new PackageMetadata.PackageReference("Extra", "1.0.0", false));
        // A GUID file name keeps runs apart, and the file is deleted before any assert, so a
        // failing assert does not leave it behind.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nuspec");

        // Saving twice, with a reload between, would show a dependency that is written again on
        // each save: the second file must still hold exactly one IncludePackages entry, still
        // unselected.
        metadata.Save(path);
        var text = File.ReadAllText(path);
        var reloaded = PackageMetadata.Load(text);
        reloaded.Save(path);
        var savedTwice = PackageMetadata.Load(File.ReadAllText(path));
        File.Delete(path);

        // xmlns="" in the output would mean an element was written with no namespace under the
        // namespaced package root.
        Assert.DoesNotContain("xmlns=\"\"", text);
        Assert.Equal(("New title", "Bob"), (reloaded.Title, reloaded.Owners));
        var included = Assert.Single(savedTwice.IncludePackages);
        Assert.Equal(("Extra", false), (included.Id, included.IsSelected));
    }

    [Theory]
    [InlineData("SDSDK-ENVIRONMENT-X64", PackageMetadata.SdxPackageTypes.Environment)]
    [InlineData("SDSDK-INSTALLER", PackageMetadata.SdxPackageTypes.Unknow)]
    public void Load_MapsPackageTypeNames(string name, PackageMetadata.SdxPackageTypes expected)
    {
        // Only the type name changes, so every other field stays as in Manifest:
        // SDSDK-ENVIRONMENT-X64 is expected to give Environment and SDSDK-INSTALLER to give
        // Unknow.
        var metadata = PackageMetadata.Load(Manifest.Replace("SDSDK-WORKLOAD", name));

        Assert.Equal(expected, metadata.PackageType);
    }
}
