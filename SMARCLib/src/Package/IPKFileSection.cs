/*
 * Names IPK file sections; IPKPackage reads the Package header, then the Data header.
 */
namespace SMARCLib.Package;

public enum IPKFileSection
{
    Package,
    Control,
    Data,
}
