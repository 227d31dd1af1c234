namespace BrinoRex.Core;

/// <summary>
/// What the device offers the application (its data directory).
/// </summary>
public interface IDeviceFeatures
{
    /// <summary>Directory where the application keeps its data, or null when the device has none.</summary>
    string? AppDataDirectory { get; }
}
