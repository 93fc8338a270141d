using System.Net;

namespace SMARCLib.Core.Types;

/// <summary>
/// Defines boat connection layout
/// </summary>
/// <remarks>
/// Mostly here for when we want to use more ip's in the future based on slots and surface positions
/// for instance regarding systems of interest and an in-depth GUI for updating the vessel
/// informative struct
/// </remarks>
public record SMARCInfo(SurfaceLocation Location, IPAddress SlotA, IPAddress SlotB);
