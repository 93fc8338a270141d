using System;
using System.IO;
using System.Text;

namespace SMARCLib.Package;

/// <summary>
/// Tar file header reader
/// </summary>
/// <remarks>
/// It's not completely implemented, but may allow for more info later on
/// https://www.gnu.org/software/tar/manual/html_node/Standard.html
/// </remarks>
public struct TarFileHeader
{
    /// <summary>
    /// NUL padding becomes spaces, so one Trim strips both padding and field spacing.
    /// </summary>
    private static string Trim(char[] buffer)
    {
        return new string(buffer).Replace('\0', ' ').Trim();
    }

    public TarFileHeader(Stream byteStream)
    {
        // The reader is not disposed, because disposing a BinaryReader would also close the
        // caller's stream.
        var reader = new BinaryReader(byteStream, new UTF8Encoding());

        // Names are read as bytes, since a UTF-8 character may take several of the field's bytes.
        FileName = Trim(Encoding.UTF8.GetChars(reader.ReadBytes(100)));
        FileMode = Convert.ToUInt32(Trim(reader.ReadChars(8)), 8);
        UserId = Convert.ToUInt32(Trim(reader.ReadChars(8)), 8);
        GroupId = Convert.ToUInt32(Trim(reader.ReadChars(8)), 8);
        // Size is stored as octal text, for example "00000001750" gives 1000 bytes.
        FileSize = Convert.ToUInt32(Trim(reader.ReadChars(12)), 8);
        FileModifiedTimestamp = Convert.ToUInt32(Trim(reader.ReadChars(12)), 8);

        byteStream.Seek(8, SeekOrigin.Current); //Checksum

        FileTypeFlag = reader.ReadByte();

        byteStream.Seek(100, SeekOrigin.Current); //Link name

        // These seeks are absolute, so the header must begin at stream position 0.
        byteStream.Seek(0x159, SeekOrigin.Begin);

        FilePath = Trim(Encoding.UTF8.GetChars(reader.ReadBytes(155)));

        // Seek to the first byte of the file in the tar archive
        byteStream.Seek(512, SeekOrigin.Begin);
    }

    public string FileName { get; }

    public uint FileMode { get; }

    public uint UserId { get; }

    public uint GroupId { get; }

    public uint FileSize { get; }

    public uint FileModifiedTimestamp { get; }

    public byte FileTypeFlag { get; }

    public string FilePath { get; }
}
