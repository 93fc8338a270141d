/*
 * Tests of the package layer, using .ipk files made by Ipk in a per-test temporary folder. They
 * cover IPKPackage read from a file and from opkg info output, the mode field of TarFileHeader,
 * LocalIPKRepository listing and reading a folder, and the application list SshUpdater builds from
 * a repository. Dispose removes the folder and everything in it.
 */
using System.Formats.Tar;
using SMARCLib.Core.Types;
using SMARCLib.Package;
using SMARCLib.Updater;

namespace SMARCLib.Tests;

public class PackageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("smarc-ipk").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void FromFileReadsTheControlFields()
    {
        var path = Ipk.Write(_folder, "sd-meter-bridge", "1.4.2-r0", "./usr/", "./usr/bin/meter");

        var package = IPKPackage.FromFile(path);

        Assert.Equal("sd-meter-bridge", package.Name);
        Assert.Equal("1.4.2-r0", package.Version);
        Assert.Equal("sd-meter-bridge service", package.Description);
        Assert.Equal("cortexa9hf-neon", package.Architecture);
        Assert.Equal("base", package.Category);
        // PackageInfo is the whole control text, unchanged.
        Assert.Equal(Ipk.Control("sd-meter-bridge", "1.4.2-r0"), package.PackageInfo);
        Assert.Equal(path, package.Path);
    }

    [Fact]
    public void TarHeaderReadsTheModeAsOctal()
    {
        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, true))
            writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "control")
                { Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead });
        tar.Position = 0;

        // UserRead|UserWrite is 0600, GroupRead is 040 and OtherRead is 04, so the header must
        // give octal 644, which is 420 in decimal.
        Assert.Equal(Convert.ToUInt32("644", 8), new TarFileHeader(tar).FileMode);
    }

    [Fact]
    public void FromFileRejectsAMissingFileAndAFileWithoutTheArSignature()
    {
        Assert.Throws<FileNotFoundException>(() => IPKPackage.FromFile(Path.Combine(_folder, "none.ipk")));

        var path = Path.Combine(_folder, "plain.ipk");
        // The text is long enough to hold a header, so the rejection has to come from the missing
        // "!<arch>\n" signature.
        File.WriteAllText(path, "not an ar archive, only some text that is long enough for a header");
        Assert.Throws<FormatException>(() => IPKPackage.FromFile(path));
    }

    [Fact]
    public void FromOpkgInfoMapsTheOpkgOutput()
    {
        var package = IPKPackage.FromOpkgInfo("Package: smarc-manager\nVersion: 2.0.1-r3\nStatus: install ok installed\n");

        Assert.Equal("smarc-manager", package.Name);
        Assert.Equal("2.0.1-r3", package.Version);
        // The opkg info output has no Architecture line, so Architecture falls back to
        // "(unknown)".
        Assert.Equal("(unknown)", package.Architecture);
    }

    [Fact]
    public async Task RepositoryListsTheIpkFilesOfItsFolder()
    {
        var bytes = File.ReadAllBytes(Ipk.Write(_folder, "sd-meter-bridge", "1.4.2-r0"));
        Ipk.Write(_folder, "sd-bank-switcher", "1.0.0");
        File.WriteAllText(Path.Combine(_folder, "readme.txt"), "not a package");

        var repository = new LocalIPKRepository(_folder);

        // readme.txt is left out; Order() is used because the listing order is not asserted.
        Assert.Equal(new[] { "sd-bank-switcher", "sd-meter-bridge" }, repository.IPKPackages.Select(ipk => ipk.Name).Order());
        var meterBridge = repository.IPKPackages.Single(ipk => ipk.Name == "sd-meter-bridge");
        Assert.Equal(bytes, (await repository.GetIPKFile(meterBridge)).ToArray());
        // A missing folder throws FileNotFoundException, not DirectoryNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new LocalIPKRepository(Path.Combine(_folder, "missing")));
    }

    [Fact]
    public void UpdaterOffersTheRepositoryVersions()
    {
        Ipk.Write(_folder, "sd-meter-bridge", "1.4.2-r0");
        Ipk.Write(_folder, "sd-logger", "7");
        Ipk.Write(_folder, "sd-relay", "2.1+git0");

        var applications = new SshUpdater(EngineLocation.EngineA, SurfaceLocation.Left, new LocalIPKRepository(_folder))
            .CurrentApplications;

        // The first three names come in this fixed order whether or not the repository has them,
        // and repository-only packages follow.
        Assert.Equal(new[] { "sd-meter-bridge", "sd-bank-switcher", "smarc-manager" }, applications[..3].Select(app => app.Name));
        Assert.Equal(new[] { "sd-logger", "sd-relay" }, applications[3..].Select(app => app.Name).Order());
        // The -r0 revision does not reach Available: "1.4.2-r0" becomes 1.4.2.
        Assert.Equal(new Version(1, 4, 2), applications[0].Available);
        // sd-bank-switcher has no file in the folder, so nothing is available for it.
        Assert.Null(applications[1].Available);
        // Both "7" and "2.1+git0" come out as 0.0.
        Assert.All(applications[3..], app => Assert.Equal(new Version(0, 0), app.Available));
    }
}
