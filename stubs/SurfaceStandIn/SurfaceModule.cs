using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace SurfaceStandIn;

/// <summary>
/// A plain stand-in for one Surface CPU module (a device with sshd, opkg and systemd), for tests
/// and tries. It listens on 127.0.0.1, lets root in with the "none" method, and answers from
/// in-memory state just the commands that SshUpdater sends; anything else exits with 127.
/// </summary>
public class SurfaceModule
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (string Version, string[] Files)> _installed = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private bool _readOnly = true;
    private readonly IKeyPair _hostKey = SshAlgorithms.PublicKey.ECDsaSha2Nistp384!.GenerateKeyPair();

    /// <summary>
    /// Starts read-only with the manager running, and the given .ipk files installed.
    /// </summary>
    public SurfaceModule(IEnumerable<byte[]> installed)
    {
        foreach (var ipk in installed)
            Install(ipk);
    }

    public bool ManagerRunning { get; private set; } = true;

    /// <summary>
    /// Accepts SSH connections on 127.0.0.1 until the token is cancelled.
    /// </summary>
    public async Task ServeAsync(int port, CancellationToken cancellation = default)
    {
        using var server = new SshServer(SshSessionConfiguration.Default, new System.Diagnostics.TraceSource("SurfaceStandIn"));
        server.Credentials = new SshServerCredentials(_hostKey);
        server.SessionAuthenticating += (_, e) =>
        {
            if (e.AuthenticationType == SshAuthenticationType.ClientNone && e.Username == "root")
                e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal());
        };
        server.ChannelOpening += (_, e) =>
        {
            var stream = new SshStream(e.Channel);
            e.Channel.Request += (_, request) =>
            {
                if (request.RequestType != ChannelRequestTypes.Command)
                    return;
                var command = request.Request.ConvertTo<CommandRequestMessage>().Command ?? "";
                request.IsAuthorized = true;
                request.ResponseContinuation = _ => Task.Run(() => RunAsync(stream, command));
            };
        };
        using var stop = cancellation.Register(server.Dispose);
        await server.AcceptSessionsAsync(port, IPAddress.Loopback);
    }

    private async Task RunAsync(SshStream stream, string command)
    {
        uint status;
        string output = "", error = "";
        if (command == "reboot")
        {
            // The link drops with no reply; the module comes back read-only with the manager running.
            lock (_lock)
                (_readOnly, ManagerRunning) = (true, true);
            stream.Channel.Session.Dispose();
            return;
        }

        if (command.StartsWith("scp -t "))
            status = await ReceiveAsync(stream, command);
        else
            lock (_lock)
                status = Execute(command, out output, out error);

        if (output.Length > 0)
            await stream.WriteAsync(Encoding.UTF8.GetBytes(output));
        if (error.Length > 0)
            await stream.Channel.RequestAsync(new StandardErrorMessage { Text = error });
        await stream.Channel.CloseAsync(status);
    }

    private uint Execute(string command, out string output, out string error)
    {
        output = error = "";
        var arguments = Regex.Matches(command, @"'((?:[^']|'\\'')*)'").Select(match => match.Groups[1].Value.Replace("'\\''", "'")).ToArray();

        if (command.StartsWith("opkg info "))
        {
            if (_installed.TryGetValue(arguments[0], out var package))
                output = $"Package: {arguments[0]}\nVersion: {package.Version}\nStatus: install ok installed\n";
            return 0;
        }
        if (command.StartsWith("opkg files "))
        {
            if (_installed.TryGetValue(arguments[0], out var package))
                output = string.Concat(package.Files.Select(file => file + "\n"));
            return 0;
        }
        if (command.StartsWith("opkg install "))
        {
            var missing = arguments.FirstOrDefault(path => !_files.ContainsKey(path));
            if (_readOnly || missing != null)
            {
                error = _readOnly ? "Collected errors:\n * Read-only file system\n" : $"Collected errors:\n * {missing}: No such file\n";
                return 255;
            }
            foreach (var path in arguments)
                Install(_files[path]);
            return 0;
        }
        if (command.StartsWith("grep ") && command.EndsWith("/proc/mounts "))
        {
            output = _readOnly ? "/dev/root / ext4 ro,relatime 0 0\n" : "";
            return _readOnly ? 0u : 1u;
        }
        switch (command)
        {
            case "mount -o remount,rw / && (umount /var/lib || /bin/true)":
                _readOnly = false;
                return 0;
            case "sync && mount -o remount,ro /":
                _readOnly = true;
                return 0;
            case "systemctl stop smarc_manager":
            case "systemctl start smarc_manager":
                ManagerRunning = command.EndsWith("start smarc_manager");
                return 0;
        }
        error = $"sh: {command.Split(' ')[0]}: not found\n";
        return 127;
    }

    /// <summary>
    /// The sink side of "scp -t -d DIR": each step is acknowledged with a 0 byte.
    /// </summary>
    private async Task<uint> ReceiveAsync(Stream stream, string command)
    {
        await stream.WriteAsync(new byte[1]);
        var header = new StringBuilder();
        for (var next = stream.ReadByte(); next is not ('\n' or -1); next = stream.ReadByte())
            header.Append((char)next);
        // "C0644 SIZE NAME"
        var fields = header.ToString().Split(' ', 3);
        await stream.WriteAsync(new byte[1]);

        var content = new byte[long.Parse(fields[1]) + 1];
        await stream.ReadExactlyAsync(content);
        var folder = command.Split(' ', 4)[3].Trim('"');
        lock (_lock)
            _files[$"{folder}/{fields[2]}"] = content[..^1];
        await stream.WriteAsync(new byte[1]);
        return 0;
    }

    /// <summary>
    /// Records the package's control Package and Version and its data.tar.gz entries as installed.
    /// </summary>
    private void Install(byte[] ipk)
    {
        var members = new Dictionary<string, byte[]>();
        // ar: the "!<arch>\n" signature, then members of a 60-byte header (size at 48) and a body
        // padded to an even length.
        for (var offset = 8; offset + 60 <= ipk.Length;)
        {
            var size = int.Parse(Encoding.ASCII.GetString(ipk, offset + 48, 10));
            members[Encoding.ASCII.GetString(ipk, offset, 16).Trim().TrimEnd('/')] = ipk[(offset + 60)..(offset + 60 + size)];
            offset += 60 + size + size % 2;
        }

        var control = new StreamReader(TarEntries(members["control.tar.gz"])
            .First(entry => entry.Name.TrimStart('.', '/') == "control").DataStream!).ReadToEnd();
        string Field(string key) => Regex.Match(control, $@"^{key}:\s*(\S+)", RegexOptions.Multiline).Groups[1].Value;

        var files = TarEntries(members["data.tar.gz"])
            .Select(entry => "/" + entry.Name.TrimStart('.', '/').TrimEnd('/'))
            .Where(path => path != "/")
            .ToArray();
        _installed[Field("Package")] = (Field("Version"), files);
    }

    private static IEnumerable<TarEntry> TarEntries(byte[] tarGz)
    {
        using var reader = new TarReader(new GZipStream(new MemoryStream(tarGz), CompressionMode.Decompress));
        while (reader.GetNextEntry(copyData: true) is { } entry)
            yield return entry;
    }

    /// <summary>
    /// SSH_MSG_CHANNEL_EXTENDED_DATA of type 1 (stderr). The package has no call for it, so it is
    /// sent as a channel request that wants no reply.
    /// </summary>
    private class StandardErrorMessage : ChannelRequestMessage
    {
        public string Text { get; init; } = "";

        public override byte MessageType => 95;

        protected override void OnWrite(ref SshDataWriter writer)
        {
            writer.Write(RecipientChannel);
            writer.Write(1u);
            writer.WriteBinary(Buffer.From(Encoding.UTF8.GetBytes(Text)));
        }
    }
}
