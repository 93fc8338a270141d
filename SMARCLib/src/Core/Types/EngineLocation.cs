namespace SMARCLib.Core.Types;

/// <summary>
/// Defines which surface object is used for propoulsion / navigation
/// </summary>
public enum EngineLocation
{
    /// <summary>
    /// Only 0 and 1 are defined; other values map to IPAddress.None.
    /// </summary>
    EngineA = 0,
    EngineB = 1
}
