using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using SMARCLib.Core;
using SMARCLib.Core.Types;
using SMARCLib.Package;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;

namespace SMARCLib.Updater;

public class SshUpdater : IUpdater
{
    private readonly ConnectionInfo _connectionInfo;
    private readonly Dictionary<string, IPKPackage> _ipkMap = new();
    private readonly List<SMARCApplication> _applications = new()
    {
        new SMARCApplication("sd-meter-bridge"),
        new SMARCApplication("sd-bank-switcher"),
        new SMARCApplication("smarc-manager"),
    };

    /// <summary>
    /// Group 1 takes the leading dotted number, so "Version: 1.2.3-r0" gives "1.2.3". Group 2
    /// matches any other non-space token.
    /// </summary>
    private readonly Regex _versionRx = new(@"Version:\s+(?:((?:\d+\.)*\d+).*|([^\s]+))", RegexOptions.Compiled);
    /// <summary>
    /// Multiline makes ^ and $ match per line, so a listed path like /usr/share/flutter/app/3.7.1
    /// yields "3.7.1".
    /// </summary>
    private readonly Regex _flutterVersionRx = new(@"^\/usr\/share\/flutter\/[\w_-]+\/((?:\d+\.)*\d+)$", RegexOptions.Multiline | RegexOptions.Compiled);
    
    private SshClient? _client;
    private readonly LocalIPKRepository? _repository;
    
    // Caching
    private readonly Dictionary<IPKPackage, MemoryStream> _packageStream = new();

    /// <summary>
    /// Create a new SshUpdater instance which connects to the given Surface and engine slot
    /// </summary>
    /// <param name="slot">The engine slot in the surface, either left or right</param>
    /// <param name="surface">The surface with the engines</param>
    public SshUpdater(EngineLocation slot, SurfaceLocation surface)
    {
        var (slotAIp, slotBIp) = SurfaceAddress.GetIpAddressForSurface(surface);
        // EngineA selects the slot A address; any other slot selects the slot B address.
        var ipAddress = slot == EngineLocation.EngineA ? slotAIp : slotBIp;
        
        // Logs in as root with SSH "none" authentication, using no password or key.
        var authenticationMethod = new NoneAuthenticationMethod("root");
        
        // SMARC_HOST and SMARC_PORT, where set, replace the module's address and port 22.
        _connectionInfo = new ConnectionInfo(Environment.GetEnvironmentVariable("SMARC_HOST") ?? ipAddress.ToString(),
            int.TryParse(Environment.GetEnvironmentVariable("SMARC_PORT"), out var port) ? port : 22,
            "root", authenticationMethod);
    }

    public event EventHandler? ConnectionLost;

    /// <summary>
    /// Create a new SshUpdater instance with a repository. Required to install local IPKs
    /// </summary>
    /// <param name="slot">The engine slot in the Surface, either left or right</param>
    /// <param name="surface">The surface with the engines</param>
    /// <param name="repository">IPK repository</param>
    [SuppressMessage("ReSharper", "ConvertToUsingDeclaration")]
    public SshUpdater(EngineLocation slot, SurfaceLocation surface, LocalIPKRepository repository) : this(slot, surface)
    {
        _repository = repository;
        
        // Load all packages 
        foreach (var ipk in _repository.IPKPackages)
        {
            SMARCApplication app;
            try
            {
                // First throws InvalidOperationException when no application matches, so an
                // unknown package is added as a new application.
                app = _applications.First((application) => application.Name == ipk.Name);
            }
            catch (InvalidOperationException)
            {
                app = new SMARCApplication(ipk.Name);
                _applications.Add(app);
            }
            
            // Associate IPK with application
            _ipkMap[app.Name] = ipk;

            try
            {
                // Only the text before the first hyphen is used, so "1.4.2-r0" becomes 1.4.2. A
                // single component like "7" (ArgumentException) or a suffix like "1.4.2+git0"
                // (FormatException) falls back to 0.0.
                app.Available = new Version(ipk.Version.Split('-')[0]);
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                app.Available = new Version(0, 0);
            }
        }
    }

    /// <summary>
    /// Check if the root partition has been remounted as read-only, or not.
    /// </summary>
    /// <returns><c>true</c> if the system are in read-only mode, otherwise <c>false</c></returns>
    public Task<bool> IsReadOnly => Task.Run(() =>
    {
        // Without a connection this reports false, the same as writable.
        if (_client?.IsConnected != true)
            return false;
        
        // Lists only mounts carrying the "ro" option. The root mounted from /dev/root is read-only
        // when its line appears.
        const string cmd = "grep \"[[:space:]]ro[[:space:],]\" /proc/mounts ";
        return _client.RunCommand(cmd).Result.Contains("/dev/root /");
    });
    
    /// <summary>
    /// Enable read write mode
    /// </summary>
    /// <param name="enable">True to enable, false to disable</param>
    /// <returns>True of the command is executed successfully, false otherwise.</returns>
    public Task<bool> EnableWrite(bool enable) => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
            return false;
        
        // "|| /bin/true" keeps the exit status at 0 when /var/lib is not mounted, so only a failed
        // remount fails.
        const string rwCmd = "mount -o remount,rw / && (umount /var/lib || /bin/true)";
        // sync flushes pending writes before root becomes read-only; if it fails, the remount is
        // not attempted.
        const string roCmd = "sync && mount -o remount,ro /";
        
        var result = enable ? _client.RunCommand(rwCmd) : _client.RunCommand(roCmd);
        return result.ExitStatus == 0;
    });

    /// <summary>
    /// Connect to the Surface.
    /// You must check the result of this test, or check if the SSH client is connected to the Surface.
    /// </summary>
    /// <returns>The status of the connection</returns>
    public Task<bool> Connect() => Task.Run(() =>
    {
        try
        {
            // Connect; a client from an earlier call is released first
            _client?.Dispose();
            _client = new SshClient(_connectionInfo)
            {
                KeepAliveInterval = TimeSpan.FromSeconds(5)
            };
            _client.ErrorOccurred += _client_ErrorOccurred;
            _client.Connect();
        }
        catch (Exception exception)
        {
            // Any failure is swallowed here, so callers must check the returned value.
            Console.WriteLine(exception);
            return false;
        }

        return true;
    });

    private void _client_ErrorOccurred(object? sender, ExceptionEventArgs e)
    {
        // Only connection-lost errors are forwarded, as ConnectionLost; other errors are ignored.
        if (e.Exception is SshConnectionException connectionException 
            && connectionException.DisconnectReason == DisconnectReason.ConnectionLost)
            ConnectionLost?.Invoke(this, e);
    }

    /// <summary>
    /// Fetches all application currently installed. Must be done before checking for Updates.
    /// </summary>
    public Task<bool> FetchCurrentAppInfo() => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
            return false;
        
        foreach (var application in _applications)
        {
            // Current is null when opkg info fails for the package.
            application.Current = GetInstalledVersion(application);
            application.CurrentFlutterVersion = GetInstalledFlutterVersion(application);
        }

        return true;
    });

    /// <summary>
    /// Wraps the value in single quotes for the remote shell; an embedded quote becomes '\'' so
    /// "it's" becomes 'it'\''s'.
    /// </summary>
    private static string QuoteArgument(string value) => "'" + value.Replace("'", "'\\''") + "'";

    private Version? GetInstalledFlutterVersion(SMARCApplication app)
    {
        var cmd = _client!.RunCommand($"opkg files {QuoteArgument(app.Name)}");
        if (cmd.ExitStatus != 0)
            return null;

        var parsed = _flutterVersionRx.Match(cmd.Result);
        // Null when no file of the package lies under a versioned flutter directory.
        return parsed.Groups[1].Success ? new Version(parsed.Groups[1].Value) : null;
    }

    private Version? GetInstalledVersion(SMARCApplication app)
    {
        var cmd = _client!.RunCommand($"opkg info {QuoteArgument(app.Name)}");
        if (cmd.ExitStatus != 0)
            return null;

        var parsed = _versionRx.Match(cmd.Result);
        // An unparsable version, such as a single number, yields 0.0, so an installed package
        // stays distinct from null (failed query or no Version line).
        if (parsed.Groups[1].Success)
            return Version.TryParse(parsed.Groups[1].Value, out var version) ? version : new Version(0, 0);

        return parsed.Groups[2].Success ? new Version(0, 0) : null;
    }

    /// <summary>
    /// Preload the update packages in memory buffers, speeds up installation time if already preloaded.
    /// </summary>
    /// <param name="apps">The application to preload</param>
    public async Task PreloadUpdateFiles(IEnumerable<SMARCApplication> apps)
    {
        if (_repository == null)
            throw new FileNotFoundException("IPK repository not initialized");

        foreach (var app in apps)
        {
            var ipk = GetIPKForApp(app);
            // Each package is buffered once; UploadIPK reuses the buffer on later uploads.
            if (!_packageStream.ContainsKey(ipk))
                _packageStream.Add(ipk, await _repository.GetIPKFile(ipk));
        }
    }

    /// <summary>
    /// Get the IPK for the app
    /// </summary>
    /// <param name="app">The app to find</param>
    /// <returns>An IPK which can be installed with OPKG</returns>
    private IPKPackage GetIPKForApp(SMARCApplication app) => _ipkMap[app.Name];
    
    ~SshUpdater()
    {
        if (_client == null)
            return;
        if (_client.IsConnected)
            _client.Disconnect();
        _client.Dispose();
        _client = null;
    }

    private Task<bool> InstallIPK(string appName, string ipkLocation, IProgress<IUpdateProgress>? reporter = null)
    {
        return Task.Run(() =>
        {
            var progress = new InstallingProgress(appName, ipkLocation);
            
            // Run the opkg install command to install the file from the Surface's memory
            if (_client?.IsConnected != true)
            {
                reporter?.Report(progress with {LastError = "SSH client closed"});
                return false;
            }
            reporter?.Report(progress with {Name = appName});
            
            // --force-reinstall installs even when the same version is already present.
            var command = _client.RunCommand("opkg install --force-reinstall --force-postinstall " + QuoteArgument(ipkLocation));
            if (command.ExitStatus == 0)
            {
                reporter?.Report(progress with {Success = true});
                return true;
            }

            reporter?.Report(progress with {LastError = command.Error, Success = false});
            return false;
        });
    }
    
    private Task<bool> InstallIPK(SMARCApplication[] apps, IProgress<IUpdateProgress>? reporter = null)
    {
        return Task.Run(() =>
        {
            if (apps.Length == 0)
                return true;
            
            var appNames = apps.Select((app) => app.Name);
            // The application name equals its mapped package name, so these paths match where
            // UploadIPK writes.
            var ipkLocations = apps.Select((app) => $"/tmp/{app.Name}.ipk");
            
            // The batch is reported as one progress entry, with names and paths joined by ':'.
            var progress = new InstallingProgress(string.Join(':', appNames), string.Join(':', ipkLocations));
            
            // Run the opkg install command to install the file from the Surface's memory
            if (_client?.IsConnected != true)
            {
                reporter?.Report(progress with {LastError = "SSH client closed"});
                return false;
            }
            reporter?.Report(progress);
            
            // All packages go to a single opkg call, so any failure fails the whole set.
            var command = _client.RunCommand("opkg install --force-reinstall --force-postinstall " + (string.Join(' ', ipkLocations.Select((path) => QuoteArgument(path)))));
            if (command.ExitStatus == 0)
            {
                reporter?.Report(progress with {Success = true});
                return true;
            }

            reporter?.Report(progress with {LastError = command.Error, Success = false});
            return false;
        });
    }
    
    /// <summary>
    /// Update an application and install it.
    /// </summary>
    /// <param name="app">The application to update and install</param>
    /// <param name="reporter">Callback to report upload progress to</param>
    /// <returns>True if the update and reboot was successful</returns>
    public async Task<bool> UpdateApplication(SMARCApplication app, IProgress<IUpdateProgress>? reporter = null)
    {
        // Upload application
        var ipk = GetIPKForApp(app);
        // IProgress is contravariant, so an IUpdateProgress reporter also accepts upload reports.
        // An upload failure has already been reported there.
        if (!await UploadIPK(ipk, reporter))
            return false;
        
        // Install application
        if (_client?.IsConnected != true)
        {
            reporter?.Report(new InstallingProgress(app.Name, app.Name + ".ipk") { LastError = "Connection lost" });
            return false;
        }
        var ipkLocation = "/tmp/" + ipk.Name + ".ipk";
        return await InstallIPK(app.Name, ipkLocation, reporter);
    }
    
    /// <summary>
    /// Update an application and install it.
    /// </summary>
    /// <param name="apps">The application to update and install</param>
    /// <param name="reporter">Callback to report upload progress to</param>
    /// <returns>True if the update and reboot was successful</returns>
    public async Task<bool> UpdateApplication(SMARCApplication[] apps, IProgress<IUpdateProgress>? reporter = null)
    {
        // Upload the applications in parallel; an upload failure has already been reported there.
        var uploaded = await Task.WhenAll(apps.Select((application) => UploadIPK(GetIPKForApp(application), reporter)));
        if (uploaded.Contains(false))
            return false;
        
        // Install all the applications
        var ipkNames = apps.Select((app) => app.Name);
        var ipkLocations = apps.Select((app) => $"/tmp/{app.Name}.ipk");
        if (_client?.IsConnected != true)
        {
            reporter?.Report(new InstallingProgress(string.Join(':', ipkNames), string.Join(':', ipkLocations)) { LastError = "Connection lost" });
            return false;
        }

        return await InstallIPK(apps, reporter);
    }

    /// <summary>
    /// Finish the update by restarting the SMARC Manager.
    /// </summary>
    /// <returns>True on success</returns>
    public Task<bool> FinishUpdate() => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
            return false;
        
        // Restarts the manager stopped by StartUpdate.
        if (_client.RunCommand("systemctl start smarc_manager").ExitStatus != 0)
            return false;
        // The result reflects whether the reconnect succeeded.
        _client.Disconnect();
        _client.Connect();

        return _client.IsConnected;
    });

    /// <summary>
    /// Start the update service on the SMARC-Manager for file upload
    /// </summary>
    /// <returns>True on success, otherwise false</returns>
    public Task<bool> StartUpdate() => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
            return false;
        // Stops the manager before packages are installed; FinishUpdate starts it again.
        return _client.RunCommand("systemctl stop smarc_manager").ExitStatus == 0;
    });

    /// <summary>
    /// Upload an IPK package to the Surface in the tmp directory with the format {Package Name}.ipk
    /// </summary>
    /// <param name="ipk">The IPK package to upload</param>
    /// <param name="reporter">Callback to report upload progress to</param>
    /// <returns>True on success, otherwise false</returns>
    public Task<bool> UploadIPK(IPKPackage ipk, IProgress<UploadingProgress>? reporter = null)
    {
        return Task.Run(async () =>
        {
            if (_repository == null)
                throw new FileNotFoundException("IPK repository not initialized");
            
            var ipkFile = _repository.GetIPKFileInfo(ipk);
            var destination = "/tmp/" + ipk.Name + ".ipk";
            var lastProgress = new UploadingProgress(ipk.Name, destination);

            try
            {
                // Each upload opens its own SCP connection, apart from the command client.
                using var uploader = new ScpClient(_connectionInfo);
                uploader.Connect();

                if (reporter != null)
                {
                    uploader.Uploading += (_, args) =>
                    {
                        // Example: 512 of 2048 bytes gives 25. Record equality covers every
                        // member, so only changed percentages are reported.
                        var progress = lastProgress with {
                            Percentage = Convert.ToInt32(((double)args.Uploaded / args.Size) * 100)
                        };
                        if (lastProgress != progress)
                            reporter.Report(progress);
                        lastProgress = progress;
                    };
                }
                
                var stream = _packageStream.TryGetValue(ipk, out var cachedStream) 
                    ? cachedStream : await _repository.GetIPKFile(ipk);
                
                uploader.Upload(stream, destination);
                
                // Rewind so that a cached buffer is sent whole on the next upload.
                stream.Seek(0, SeekOrigin.Begin);
                
                uploader.Disconnect();
                uploader.Dispose();

                return true;
            }
            catch (Exception e)
            {
                // The error is reported with the last percentage reached.
                reporter?.Report(lastProgress with {
                    LastError = e.Message,
                });
                
                return false;
            }
        });
    }

    /// <summary>
    /// Restart the Surface
    /// </summary>
    /// <returns>True if the connection closed</returns>
    public Task<bool> RestartSMARC() => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
            return false;

        try
        {
            // A reboot normally drops the link mid-command. That loss counts as success, and a
            // normal return counts as failure.
            _client.RunCommand("reboot");
        }
        catch (SshConnectionException cex)
        {
            return cex.DisconnectReason == DisconnectReason.ConnectionLost;
        }

        return false;
    });

    /// <summary>
    /// Returns a copy of the list, but the application objects are shared.
    /// </summary>
    public SMARCApplication[] CurrentApplications => _applications.ToArray();
}
