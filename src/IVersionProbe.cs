/// <summary>
/// A device on this machine whose installed software is checked for updates.
/// </summary>
public interface IVersionProbe
{
    string SerialNumber { get; }

    string HardwareCode { get; }

    string LicensingMethod { get; }

    string Family { get; }

    /// <summary>
    /// Reads the installed version found at the location that the update server names.
    /// </summary>
    System.Version GetTargetVersion(string type, string target_version_location, string target_version_additional_registry_path);
}
