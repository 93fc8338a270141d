/*
 * Contract for exposing SMARCApplication records, each pairing current and available versions.
 */
using SMARCLib.Core;

namespace SMARCLib;

public interface IUpdater
{
    SMARCApplication[] CurrentApplications { get; }
}
