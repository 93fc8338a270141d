/*
 * Install-stage progress record; Stage is fixed at 1, after uploading's 0.
 */
namespace SMARCLib.Updater;

public record InstallingProgress(string Name, string FileName) : IUpdateProgress
{
    public bool Success { get; set; }
    public string? LastError { get; set; }
    public int Stage => 1;
}
