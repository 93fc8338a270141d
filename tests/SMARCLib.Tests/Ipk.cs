/*
 * A test helper that makes .ipk packages in memory or on disk. Build wraps three members into an
 * ar archive through Member, TarGz makes the two gzip-compressed tar members, and Control supplies
 * the control text that ends up in control.tar.gz.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace SMARCLib.Tests;

/// <summary>
/// Builds .ipk bytes: an ar archive of debian-binary, control.tar.gz (a "./" folder entry, then
/// the control file) and data.tar.gz (entries ending in '/' are folders, the others empty files).
/// </summary>
internal static class Ipk
{
    public static string Control(string name, string version) =>
        $"Package: {name}\nVersion: {version}\nDescription: {name} service\nSection: base\nArchitecture: cortexa9hf-neon\n";

    public static byte[] Build(string control, params string[] dataEntries)
    {
        var archive = new MemoryStream();
        archive.Write("!<arch>\n"u8);
        Member(archive, "debian-binary", "2.0\n"u8.ToArray());
        Member(archive, "control.tar.gz", TarGz(new[] { "./", "./control" }, control));
        Member(archive, "data.tar.gz", TarGz(dataEntries, ""));
        return archive.ToArray();
    }

    public static string Write(string folder, string name, string version, params string[] dataEntries)
    {
        var path = Path.Combine(folder, $"{name}_{version}.ipk");
        File.WriteAllBytes(path, Build(Control(name, version), dataEntries));
        return path;
    }

    private static void Member(Stream archive, string name, byte[] body)
    {
        // The ar header is 60 ASCII bytes: name 16, mtime 12, uid 6, gid 6, mode 8 and size 10,
        // then the "`\n" terminator (16+12+6+6+8+10+2 = 60). The size is the unpadded body length.
        archive.Write(Encoding.ASCII.GetBytes($"{name,-16}{0,-12}{0,-6}{0,-6}{100644,-8}{body.Length,-10}`\n"));
        archive.Write(body);
        // An odd-length body gets one '\n' so that the next header starts on an even offset;
        // "2.0\n" is 4 bytes and needs none.
        if (body.Length % 2 == 1)
            archive.WriteByte((byte)'\n');
    }

    private static byte[] TarGz(IEnumerable<string> entries, string text)
    {
        var buffer = new MemoryStream();
        // leaveOpen keeps buffer usable. Disposing the writer at the end of the using flushes the
        // gzip data before ToArray.
        using (var tar = new TarWriter(new GZipStream(buffer, CompressionLevel.Fastest, true), TarEntryFormat.Ustar))
        {
            foreach (var entry in entries)
            {
                if (entry.EndsWith('/'))
                    tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, entry));
                else
                    tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, entry)
                        { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
            }
        }
        return buffer.ToArray();
    }
}
