namespace SMARCLib.Core.Types;

/// <summary>
/// Defines the location of a underwater object
/// </summary>
public enum SurfaceLocation
{
    /// <summary>
    /// No member is 0, so a default SurfaceLocation maps to IPAddress.None.
    /// </summary>
    Left = 1,
    Centre = 3,
    Right = 2
}
