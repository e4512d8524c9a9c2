using System.Collections.Generic;

namespace SyreDor.Core;

/// <summary>
/// حزمة في كتالوج أدوات أندرويد.
/// </summary>
public sealed class SdkPackage
{
    /// <summary>
    /// Sha1 is the checksum the downloaded archive is checked against before it is extracted.
    /// </summary>
    public string Key = "", Version = "", Url = "", Sha1 = "";
    public long Size;
    public string License = "";
    public string TopFolder = "";
    public string FinalRel = "";
    public string ProbeRel = "";
}

public sealed class SdkCatalog
{
    public List<SdkPackage> Packages = new();
    public Dictionary<string, string> Licenses = new();
}
