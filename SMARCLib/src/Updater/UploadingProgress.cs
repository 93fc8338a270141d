/*
 * Upload-stage progress record with a percentage; Stage is fixed at 0.
 */
namespace SMARCLib.Updater;

public record UploadingProgress(string Name, string Destination)
    : IUpdateProgress
{
    public int Percentage { get; set; }
    public string? LastError { get; set; }
    public int Stage => 0;
}
