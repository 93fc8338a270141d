using System.Collections.Generic;
using System.Net;

namespace SMARCLib.Core.Types;

public static class SurfaceAddress
{
    /*
     https://en.wikipedia.org/wiki/Link-local_address
     All addresses in the 169.254.0.0/16 range are always allowed
     */
    static readonly IPAddress EngineA = IPAddress.Parse("169.254.12.1");
    /// <summary>
    /// The third octet picks the side (12 for A, 22 for B); the last octet is 1 for the engine and
    /// 2 to 4 for the left, centre and right modules.
    /// </summary>
    static readonly IPAddress EngineB = IPAddress.Parse("169.254.22.1");

    static readonly IPAddress LeftA = IPAddress.Parse("169.254.12.2");
    static readonly IPAddress LeftB = IPAddress.Parse("169.254.22.2");

    static readonly IPAddress CentreA = IPAddress.Parse("169.254.12.3");
    static readonly IPAddress CentreB = IPAddress.Parse("169.254.22.3");

    static readonly IPAddress RightA = IPAddress.Parse("169.254.12.4");
    static readonly IPAddress RightB = IPAddress.Parse("169.254.22.4");

    /// <summary>
    /// Listed as Left, Centre, Right, the same order as the last octets 2, 3 and 4.
    /// </summary>
    public static readonly List<IPAddress> EngineASMARCAddresses = new() { LeftA, CentreA, RightA };
    
    public static readonly List<IPAddress> EngineBSMARCAddresses = new() { LeftB, CentreB, RightB };

    /// <summary>
    /// Like a connection handle for the slot it belongs to
    /// </summary>
    /// <remarks>
    /// Is a touple since it's the closest one can get to a value type in C#
    /// </remarks>
    /// <param name="surface">Location part of the smarc module</param>
    /// <returns></returns>
    public static (IPAddress SlotA, IPAddress SlotB) GetIpAddressForSurface(SurfaceLocation surface)
    {
        // Values outside the enum give IPAddress.None for both slots instead of throwing, so
        // callers must check for it.
        return surface switch
        {
            SurfaceLocation.Left => (LeftA, LeftB),
            SurfaceLocation.Centre => (CentreA, CentreB),
            SurfaceLocation.Right => (RightA, RightB),
            _ => (IPAddress.None, IPAddress.None)
        };
    }

    /// <summary>
    /// Any value other than EngineA or EngineB returns IPAddress.None.
    /// </summary>
    public static IPAddress GetIpAddressForEngine(EngineLocation slot)
    {
        return slot switch
        {
            EngineLocation.EngineA => EngineA,
            EngineLocation.EngineB => EngineB,
            _ => IPAddress.None
        };
    }
}
