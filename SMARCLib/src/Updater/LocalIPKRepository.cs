/*
 * Scans a directory for .ipk files, parsing each into a package and keeping its file info and an
 * open read stream keyed by that package. GetIPKFile copies a package's stream into a new memory
 * buffer on every call.
 */
using SMARCLib.Package;

namespace SMARCLib.Updater;

public class LocalIPKRepository
{
    private readonly Dictionary<IPKPackage, FileStream> _ipkStreams = new();
    private readonly Dictionary<IPKPackage, FileInfo> _ipkInfo = new();
    
    public LocalIPKRepository(string path)
    {
        var ipkDir = Path.GetFullPath(path);
        if (!Directory.Exists(ipkDir))
            throw new FileNotFoundException($"The IPK directory {ipkDir} provided does not exist");
        
        // Only top-level files are scanned; the extension match is case-sensitive, so .IPK files
        // are skipped.
        foreach (var file in Directory.EnumerateFiles(ipkDir))
        {
            if (Path.GetExtension(file) != ".ipk")
                continue;
            var package = IPKPackage.FromFile(file);
            var fileInfo = new FileInfo(file);
            // Each file stays open for reading for the repository's lifetime and is released in
            // the finalizer; others may read it meanwhile.
            var fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

            _ipkStreams[package] = fileStream;
            _ipkInfo[package] = fileInfo;
        }
    }
    
    public IEnumerable<IPKPackage> IPKPackages => _ipkStreams.Keys;

    public async Task<MemoryStream> GetIPKFile(IPKPackage package)
    {
        var stream = new MemoryStream();
        var ipkStream = _ipkStreams[package];
        // Rewinds first, because an earlier copy leaves the shared stream at its end; the result
        // is rewound so callers read from the start.
        ipkStream.Seek(0, SeekOrigin.Begin);
        await ipkStream.CopyToAsync(stream);
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    public FileInfo GetIPKFileInfo(IPKPackage package) => _ipkInfo[package];

    ~LocalIPKRepository()
    {
        foreach (var (_, fileStream) in _ipkStreams)
            fileStream.Dispose();
        
        _ipkInfo.Clear();
        _ipkStreams.Clear();
    }
}
