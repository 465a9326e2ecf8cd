namespace RalriVel.Models;

/// <summary>
/// Snapshot resolutions in the order of the settings picker.
/// </summary>
public enum VideoResolution
{
	Small = 0,
	Medium = 1,
	Large = 2,
	ExtraLarge = 3,
}
