namespace BrineNor.Windows.Services;

/// <summary>
/// The signed update payload. VersionCode is compared with AppInfo.VersionCode; Sha256 is the
/// package's hash in hex and SizeBytes its exact length.
/// </summary>
public sealed record WindowsUpdate(string Platform, int VersionCode, string VersionName, string Sha256, long SizeBytes, string PackageUrl, string Notes, bool Mandatory);
