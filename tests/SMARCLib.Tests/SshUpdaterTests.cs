/*
 * Integration tests of SshUpdater against an in-process SurfaceModule on a free loopback port. The
 * module starts with root read-only and with sd-meter-bridge 1.4.1-r0 (with a Flutter 3.7.1
 * folder) and sd-bank-switcher 7 installed. The repository folder offers sd-meter-bridge 1.4.2-r0
 * with Flutter 3.10.0, and sd-bank-switcher 2.0.0-r1. xUnit builds a new instance per test, so
 * each test gets its own module, port and folder, and Dispose stops the server and deletes the
 * folder.
 */
using System.Net;
using System.Net.Sockets;
using SMARCLib.Core.Types;
using SMARCLib.Updater;
using SurfaceStandIn;

namespace SMARCLib.Tests;

/// <summary>
/// SshUpdater against the module stand-in, pointed at it by SMARC_HOST and SMARC_PORT; one
/// collection, so that the settings don't race.
/// </summary>
[Collection("Surface module")]
public class SshUpdaterTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("smarc-module").FullName;
    private readonly CancellationTokenSource _stop = new();
    private readonly SurfaceModule _module =
        new(new[] { Ipk.Build(Ipk.Control("sd-meter-bridge", "1.4.1-r0"), "./usr/", "./usr/share/flutter/sd-meter-bridge/3.7.1/"),
            Ipk.Build(Ipk.Control("sd-bank-switcher", "7"), "./usr/") });
    private readonly LocalIPKRepository _repository;

    public SshUpdaterTests()
    {
        var port = FreePort();
        // This is not awaited: the server runs in the background until Dispose cancels _stop. The
        // environment variables point each updater made afterwards at it.
        _ = _module.ServeAsync(port, _stop.Token);
        Environment.SetEnvironmentVariable("SMARC_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("SMARC_PORT", port.ToString());

        Ipk.Write(_folder, "sd-meter-bridge", "1.4.2-r0", "./usr/share/flutter/sd-meter-bridge/3.10.0/");
        Ipk.Write(_folder, "sd-bank-switcher", "2.0.0-r1", "./usr/bin/bank-switcher");
        _repository = new LocalIPKRepository(_folder);
    }

    public void Dispose()
    {
        _stop.Cancel();
        Directory.Delete(_folder, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, and the listener is stopped so
        // that the module can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private SshUpdater Updater() => new(EngineLocation.EngineA, SurfaceLocation.Left, _repository);

    /// <summary>
    /// Collects progress reports. Report may be called off the test's thread, so additions to the
    /// list are serialised.
    /// </summary>
    private class Reports : List<IUpdateProgress>, IProgress<IUpdateProgress>
    {
        public void Report(IUpdateProgress value)
        {
            lock (this)
                Add(value);
        }
    }

    [Fact]
    public async Task ConnectReachesOnlyAListeningModule()
    {
        Assert.True(await Updater().Connect());

        // A fresh free port has no listener, so Connect returns false rather than throwing.
        Environment.SetEnvironmentVariable("SMARC_PORT", FreePort().ToString());
        Assert.False(await Updater().Connect());
    }

    [Fact]
    public async Task FetchCurrentAppInfoReadsTheInstalledVersions()
    {
        var updater = Updater();
        await updater.Connect();

        Assert.True(await updater.FetchCurrentAppInfo());

        var applications = updater.CurrentApplications;
        Assert.Equal(new Version(1, 4, 1), applications[0].Current);
        // Read from the version folder under /usr/share/flutter/sd-meter-bridge/ in the installed
        // file list.
        Assert.Equal(new Version(3, 7, 1), applications[0].CurrentFlutterVersion);
        // sd-bank-switcher is installed as "7", which gives 0.0, and it has no Flutter folder.
        Assert.Equal(new Version(0, 0), applications[1].Current);
        Assert.Null(applications[1].CurrentFlutterVersion);
        // smarc-manager is not installed at all.
        Assert.Null(applications[2].Current);
    }

    [Fact]
    public async Task EnableWriteRemountsRoot()
    {
        var updater = Updater();
        await updater.Connect();

        Assert.True(await updater.IsReadOnly);
        Assert.True(await updater.EnableWrite(true));
        Assert.False(await updater.IsReadOnly);
        Assert.True(await updater.EnableWrite(false));
        Assert.True(await updater.IsReadOnly);
    }

    [Fact]
    public async Task UpdateInstallsTheNewVersion()
    {
        var updater = Updater();
        await updater.Connect();
        var meterBridge = updater.CurrentApplications[0];
        var reports = new Reports();

        Assert.True(await updater.StartUpdate());
        // StartUpdate stops smarc_manager on the module, and FinishUpdate starts it again.
        Assert.False(_module.ManagerRunning);
        // Needed because the module refuses opkg install while root is read-only.
        Assert.True(await updater.EnableWrite(true));
        Assert.True(await updater.UpdateApplication(meterBridge, reports));
        Assert.True(await updater.FinishUpdate());
        Assert.True(_module.ManagerRunning);

        Assert.Equal(100, reports.OfType<UploadingProgress>().Last().Percentage);
        Assert.Contains(reports, report => report is InstallingProgress { Success: true, Name: "sd-meter-bridge" });
        await updater.FetchCurrentAppInfo();
        // meterBridge is the same object read before the update, so FetchCurrentAppInfo changes it
        // in place.
        Assert.Equal(new Version(1, 4, 2), meterBridge.Current);
        Assert.Equal(new Version(3, 10, 0), meterBridge.CurrentFlutterVersion);
    }

    [Fact]
    public async Task PreloadedPackagesInstallInOneCall()
    {
        var updater = Updater();
        await updater.Connect();
        var applications = updater.CurrentApplications[..2];
        await updater.EnableWrite(true);

        // Uploads both packages first, so one UpdateApplication call can install them together.
        await updater.PreloadUpdateFiles(applications);
        Assert.True(await updater.UpdateApplication(applications));

        await updater.FetchCurrentAppInfo();
        Assert.Equal(new Version(1, 4, 2), applications[0].Current);
        Assert.Equal(new Version(2, 0, 0), applications[1].Current);
    }

    [Fact]
    public async Task InstallFailsWhileRootIsReadOnly()
    {
        var updater = Updater();
        await updater.Connect();
        var reports = new Reports();

        // Without EnableWrite(true), the install fails on the read-only root.
        Assert.False(await updater.UpdateApplication(updater.CurrentApplications[..2], reports));

        var failure = Assert.Single(reports, report => report.LastError != null);
        // A failed batch comes back as one report naming both applications joined by ':', the form
        // that SMARCInfo.ShowProgress splits.
        Assert.Equal("sd-meter-bridge:sd-bank-switcher", failure.Name);
        Assert.Contains("Read-only file system", failure.LastError);
    }

    [Fact]
    public async Task RestartDropsTheConnection()
    {
        var updater = Updater();
        await updater.Connect();
        var lost = new TaskCompletionSource();
        updater.ConnectionLost += (_, _) => lost.TrySetResult();

        // The module drops the session on reboot. The wait throws if ConnectionLost is not raised
        // within ten seconds.
        Assert.True(await updater.RestartSMARC());
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
