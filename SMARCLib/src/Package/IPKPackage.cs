using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SMARCLib.Package;

/// <summary>
/// Package class used to describe an IPK file
/// </summary>
public class IPKPackage
{
    /// <summary>
    /// Captures "Key: value" lines whose key starts with an uppercase letter; Multiline lets ^
    /// match at every line start.
    /// </summary>
    private readonly Regex _rx = new Regex(@"^([A-Z]\w+):\s*(.*)", RegexOptions.Multiline | RegexOptions.Compiled);

    private string _controlContents = string.Empty;

    private readonly Dictionary<string, string> _controlDict = new Dictionary<string, string>();

    /// <summary>
    /// Raw control text, from the file's control member or from the "opkg info" output.
    /// </summary>
    public string PackageInfo => _controlContents;

    public string Path { get; private set; }

    /// <summary>
    /// Factory for IPKPackage class, basically features information on a specified Opkg based file
    /// </summary>
    /// <param name="filePath">Path to file that should be loaded</param>
    /// <returns>Package definition containing information on the IPK file</returns>
    /// <exception cref="FileNotFoundException">Thrown when the file does not exist</exception>
    public static IPKPackage FromFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"The file {filePath} does not exist");
        }

        // Decompression must run before mapping, since mapping parses the control text it stores.
        var package = new IPKPackage { Path = filePath };

        package.DecompressIPK(filePath);
        package.MapPackageInfoToDictionary();

        return package;
    }

    /// <summary>
    /// Creates a package description from the text that "opkg info" prints
    /// </summary>
    /// <param name="opkgInfo">"Key: value" lines, as in a control file</param>
    /// <returns>Package definition with Path null; fields the text lacks read "(unknown)"</returns>
    public static IPKPackage FromOpkgInfo(string opkgInfo)
    {
        var package = new IPKPackage { _controlContents = opkgInfo };
        package.MapPackageInfoToDictionary();
        return package;
    }

    /// <summary>
    /// Decompress a IPK file, usefull when you just want to see what files are available
    /// </summary>
    /// <param name="filePath">Path to file that should be unpackaged</param>
    private void DecompressIPK(string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        {
            // Skip first part of the file as we don't care about package headers and checksums
            _ = new IPKHeader(stream, IPKFileSection.Package);
            // Next we read the data descriptor so we know how many bytes we must read and where to find them
            var dataHeader = new IPKHeader(stream, IPKFileSection.Data);

            // Create readbuffer and read number of bytes equal to file size from stream
            var buffer = new byte[dataHeader.FileSize];
            // A short read is not retried; any shortfall throws the size mismatch below.
            var readBytes = stream.Read(buffer);

            if (readBytes != dataHeader.FileSize)
            {
                throw new IndexOutOfRangeException(
                    $"Mismatching file sizes, expected to read {dataHeader.FileSize} bytes but actually read {readBytes} bytes");
            }

            // Create a gzip decompressor so we may decompress the contents of the IPK file
            var decompressor = new GZipStream(new MemoryStream(buffer), mode: CompressionMode.Decompress);

            // We read the contents of the IPK into a byte buffer so we may use the seek method
            // on it for easier tar parsing. (TAR initially created to be used on a tapestream)
            var tarArchive = new MemoryStream();
            // The whole decompressed tar is held in memory so the header reader can seek within
            // it.
            decompressor.CopyTo(tarArchive);

            // Decompression is done, indicate so
            decompressor.Dispose();

            // Reset stream position so we may read the contents of the tar file
            tarArchive.Seek(0, SeekOrigin.Begin);

            // Read the tar file's headers in order to extract the message contents
            var fileHeader = new TarFileHeader(tarArchive);
            // Entries before the control file, such as the "./" folder, are skipped. TarFileHeader
            // reads from position 0, so each next header starts a new stream over the rest.
            while (fileHeader.FileName.TrimStart('.', '/') != "control")
            {
                var next = 512 + (int)(fileHeader.FileSize + 511) / 512 * 512;
                tarArchive = new MemoryStream(tarArchive.ToArray(), next, (int)tarArchive.Length - next);
                fileHeader = new TarFileHeader(tarArchive);
            }

            // Create a new read buffer and use it to buffer the message contents
            var contents = new byte[fileHeader.FileSize];
            // TarFileHeader leaves the stream at offset 512, where the control file's contents
            // begin.
            readBytes = tarArchive.Read(contents);
            if (readBytes != fileHeader.FileSize)
            {
                throw new IndexOutOfRangeException(
                    $"Mismatching file sizes, expected to read {fileHeader.FileSize} bytes but actually read {readBytes} bytes");
            }
            
            // Store control contents so we may parse it further if needed
            _controlContents = Encoding.UTF8.GetString(contents);
        }
    }

    /// <summary>
    /// Parses the contents of the control file and maps
    /// these field names to the internal dictionary
    /// </summary>
    private void MapPackageInfoToDictionary()
    {
        // Keys repeated in the control text keep their last value.
        foreach (Match match in _rx.Matches(_controlContents))
        {
            if (match is null)
            {
                continue;
            }

            _controlDict[match.Groups[1].Value] = match.Groups[2].Value;
        }
    }

    /// <summary>
    /// Helper method for extracting values based on key
    /// </summary>
    /// <param name="key">Field name</param>
    /// <returns></returns>
    private string GetValue(string key)
    {
        // Absent fields yield "(unknown)" rather than null, so the properties below never return
        // null.
        return _controlDict.TryGetValue(key, out var value) ? value : "(unknown)";
    }

    public string Name => GetValue("Package");

    public string Version => GetValue("Version");

    public string Description => GetValue("Description");

    public string Architecture => GetValue("Architecture");

    /// <summary>
    /// Category is taken from the control file's "Section" field.
    /// </summary>
    public string Category => GetValue("Section");
}
