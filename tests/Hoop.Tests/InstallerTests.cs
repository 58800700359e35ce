/*
 * Checks that the installer assembly, found through the test assembly's "Installer" metadata,
 * embeds a payload.zip resource containing the main program and the connect program under
 * Connect/.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;

namespace Hoop.Tests;

public class InstallerTests
{
    [Fact]
    public void InstallerCarriesHoopAndConnectInPayload()
    {
        var path = typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "Installer").Value!;
        var context = new AssemblyLoadContext("installer", isCollectible: true);
        var installer = context.LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
        using var zip = new ZipArchive(installer.GetManifestResourceStream("payload.zip")!);
        // Names are normalized to forward slashes and copied into a list before unloading, so the
        // checks do not depend on the archive's separator style or the unloaded context.
        var names = zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')).ToList();
        context.Unload();
        Assert.Contains("Hoop.exe", names);
        Assert.Contains("Hoop.dll", names);
        Assert.Contains("Connect/hoop-connect.exe", names);
        Assert.Contains("Connect/hoop-connect.dll", names);
    }
}
