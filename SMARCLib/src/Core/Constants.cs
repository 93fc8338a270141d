/*
 * Declares an empty public class, with no members, in the core namespace.
 */
namespace SMARCLib.Core;

public class Constants
{
}
