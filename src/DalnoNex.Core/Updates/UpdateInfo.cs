namespace DalnoNex;

/// <summary>
/// Parsed release manifest.
/// </summary>
public record UpdateInfo(
    int VersionCode,
    string VersionName,
    string DownloadUrl,
    string Sha256,
    long Size,
    string[] Notes);
