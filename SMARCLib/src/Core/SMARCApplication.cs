using System;

namespace SMARCLib.Core;

/// <summary>
/// Directing class for containing version "current -> available" information.
/// fields that are not set, such as current/available versions will 
/// display in the output that it's not available
/// </summary>
public class SMARCApplication
{
    public Version Current { get; set; }

    public Version Available { get; set; }

    /// <summary>
    /// Name is fixed at construction; the version properties stay settable.
    /// </summary>
    public string Name { get; }

    public Version CurrentFlutterVersion { get; set; }

    public Version AvailableFlutterVersion { get; set; }

    public SMARCApplication(string name,
        Version currentApp = null, Version currentFlutter = null,
        Version availableApp = null, Version availableFlutter = null)
    {
        this.Name = name;

        this.Current = currentApp;
        this.Available = availableApp;

        this.CurrentFlutterVersion = currentFlutter;
        this.AvailableFlutterVersion = availableFlutter;
    }

    /// <summary>
    /// False when either version is unknown; an installed version newer than the available one also
    /// counts as latest.
    /// </summary>
    public bool Latest => this.Available != null && this.Current != null && this.Current >= this.Available;

    public bool FlutterUpdateRequired =>
        AvailableFlutterVersion != null && CurrentFlutterVersion != null &&
        CurrentFlutterVersion < AvailableFlutterVersion;

    /// <summary>
    /// Basically a helper function to prettify the name currentVersion -> availableVersion
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Checking both-null first means each single-null branch below knows the other version is
        // set, e.g. Current 1.2 with no Available gives "Name (v1.2 -> N/A)".
        if (this.Current == null && this.Available == null)
        {
            return $"{this.Name} (no version installed or available)";
        }

        if (this.Current == null)
        {
            return $"{this.Name} (N/A -> v{this.Available})";
        }

        if (this.Available == null)
        {
            return $"{this.Name} (v{this.Current} -> N/A)";
        }

        return $"{this.Name} (v{this.Current} -> v{this.Available})";
    }
}
