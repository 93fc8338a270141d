/*
 * Unit tests of the core types: how SMARCApplication formats and compares its installed and
 * available versions, how SurfaceAddress maps locations to IP addresses, and how IniParser reads
 * keys from one section of a file.
 */
using System.Net;
using SMARCLib.Core;
using SMARCLib.Core.Types;
using SMARCUpdaterGui;

namespace SMARCLib.Tests;

public class CoreTests
{
    [Fact]
    public void ApplicationDescribesItsVersions()
    {
        // A missing version shows as N/A; with both versions missing, the text changes altogether.
        Assert.Equal("app (no version installed or available)", new SMARCApplication("app").ToString());
        Assert.Equal("app (N/A -> v1.2)", new SMARCApplication("app", availableApp: new Version(1, 2)).ToString());
        Assert.Equal("app (v1.2 -> N/A)", new SMARCApplication("app", new Version(1, 2)).ToString());
        Assert.Equal("app (v1.2 -> v1.3)", new SMARCApplication("app", new Version(1, 2), availableApp: new Version(1, 3)).ToString());
    }

    [Fact]
    public void ApplicationIsLatestOnlyWhenTheInstalledVersionIsAtLeastTheAvailableOne()
    {
        Assert.True(new SMARCApplication("app", new Version(1, 3), availableApp: new Version(1, 3)).Latest);
        Assert.True(new SMARCApplication("app", new Version(1, 4), availableApp: new Version(1, 3)).Latest);
        Assert.False(new SMARCApplication("app", new Version(1, 2), availableApp: new Version(1, 3)).Latest);
        // With no installed version, the application is never latest.
        Assert.False(new SMARCApplication("app", availableApp: new Version(1, 3)).Latest);
    }

    [Fact]
    public void FlutterUpdateIsRequiredOnlyWhenTheInstalledFlutterIsOlder()
    {
        Assert.True(new SMARCApplication("app", currentFlutter: new Version(3, 7), availableFlutter: new Version(3, 10)).FlutterUpdateRequired);
        Assert.False(new SMARCApplication("app", currentFlutter: new Version(3, 10), availableFlutter: new Version(3, 7)).FlutterUpdateRequired);
    }

    [Fact]
    public void SurfaceAddressesFollowTheSlotAndPosition()
    {
        Assert.Equal((IPAddress.Parse("169.254.12.3"), IPAddress.Parse("169.254.22.3")),
            SurfaceAddress.GetIpAddressForSurface(SurfaceLocation.Centre));
        Assert.Equal(IPAddress.Parse("169.254.22.1"), SurfaceAddress.GetIpAddressForEngine(EngineLocation.EngineB));
        // Values outside the enums map to IPAddress.None rather than throwing.
        Assert.Equal((IPAddress.None, IPAddress.None), SurfaceAddress.GetIpAddressForSurface((SurfaceLocation)0));
        Assert.Equal(IPAddress.None, SurfaceAddress.GetIpAddressForEngine((EngineLocation)2));
    }

    [Fact]
    public void IniParserReadsKeysOfASection()
    {
        var path = Path.GetTempFileName();
        // The first Slot comes before any section and so is not in Location, and " Slot = B " is
        // trimmed to B. A line with a second '=' gives no value, and the comment line gives no
        // key.
        File.WriteAllLines(path, new[] { "Slot=C", "[Location]", " Slot = B ", "; comment", "Serial=a=b" });
        var parser = new IniParser();

        parser.Parse(path);
        // The file is deleted before the asserts, so GetValue answers from what Parse kept in
        // memory.
        File.Delete(path);

        Assert.Equal("B", parser.GetValue("Location", "Slot"));
        Assert.Null(parser.GetValue("Location", "Serial"));
        Assert.Null(parser.GetValue("Location", "; comment"));
    }
}
