using System.Text;

namespace SMARCLib.Package;

/// https://www.freebsd.org/cgi/man.cgi?query=ar&sektion=5&n=1
public struct IPKHeader
{
    /// <summary>
    /// Reads one ar member header of fixed-width text fields, 60 bytes in all (16+12+6+6+8+10+2).
    /// With the Package section it first checks the 8-byte archive signature.
    /// </summary>
    public IPKHeader(Stream byteStream, IPKFileSection section)
    {
        var reader = new BinaryReader(byteStream, new UTF8Encoding());
        
        // Header
        if (section == IPKFileSection.Package && new string(reader.ReadChars(8)) != "!<arch>\n")
            throw new FormatException("Invalid IPK file signature");
        FileIdentifier = new string(reader.ReadChars(16)).Trim();
        // The numeric fields are space-padded decimal text; Trim removes the padding before
        // parsing.
        FileModifiedTimestamp = uint.Parse(new string(reader.ReadChars(12)).Trim());
        OwnerID = ushort.Parse(new string(reader.ReadChars(6)).Trim());
        GroupID = ushort.Parse(new string(reader.ReadChars(6)).Trim());
        FileMode = uint.Parse(new string(reader.ReadChars(8)).Trim());
        FileSize = uint.Parse(new string(reader.ReadChars(10)).Trim());
        
        if (new string(reader.ReadChars(2)) != "`\n")
            throw new FormatException("Invalid IPK header, missing end character!");
        
        // Versioning header
        if (section != IPKFileSection.Package) return;
        
        // For the Package section, the first member's content must read "2.0". The single byte
        // after it is skipped as a newline.
        var versionCode = new string(reader.ReadChars(3));
        if (versionCode != "2.0")
            throw new FormatException($"Invalid IPK version, expecting 2.0 but got {versionCode}");
        
        // Skip new line
        byteStream.Seek(1, SeekOrigin.Current);
    }
    
    /// Name
    public string FileIdentifier { get; }
    /// LastModTime is the last modified time of the file
    public uint FileModifiedTimestamp { get; }
    /// OwnerID is the id of the owner
    public ushort OwnerID { get; }
    /// GroupID is the id of the group
    public ushort GroupID { get; }
    /// FileMode is the permission mode of the file
    public uint FileMode { get; }
    /// FileSize is the size of the file
    public uint FileSize { get; }
}
