/*
 * Keeps the program's settings as public fields and persists them with XmlSerializer to
 * settings.xml under DataDir. Load deserializes that file, or falls back to a new instance with
 * the field defaults, and in both cases runs Detect. Save writes every field not marked XmlIgnore.
 * Detect fills an empty SdkRoot, AvdHome and ReceiveDir from environment variables and standard
 * user folders. It then recomputes AdbExe and EmulatorExe from SdkRoot, and each of those two is
 * left empty when its executable is not found there.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace SyreDor.Core;

/// <summary>
/// The program's settings, saved as settings.xml in DataDir. AdbExe and EmulatorExe are not saved:
/// Detect finds them under SdkRoot each time.
/// </summary>
public sealed class Settings
{
    /// <summary>The program's data folder (settings and error.log); tests point it elsewhere.</summary>
    public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyreDor");

    /// <summary>
    /// An empty string means unset: Detect fills SdkRoot, AvdHome and ReceiveDir only when they are
    /// empty, and ScrcpyDir is never filled here.
    /// </summary>
    public string SdkRoot = "", AvdHome = "", ScrcpyDir = "", ReceiveDir = "";
    public string Lang = "ar";
    public string Profile = "lite";
    public string Gpu = "swiftshader_indirect";

    [XmlIgnore] public string AdbExe = "", EmulatorExe = "";

    /// <summary>
    /// This is evaluated on each use, so a later change to DataDir moves both Load and Save to the
    /// new folder.
    /// </summary>
    private static string FilePath => Path.Combine(DataDir, "settings.xml");
    /// <summary>
    /// One serializer for the type is built once and shared by Load and Save.
    /// </summary>
    private static readonly XmlSerializer Xml = new(typeof(Settings));

    public static Settings Load()
    {
        Settings s;
        // A missing or unreadable file gives the defaults.
        try { using var f = File.OpenRead(FilePath); s = (Settings)Xml.Deserialize(f); }
        catch { s = new Settings(); }
        // Detect also runs on loaded values, so the executable paths always match the loaded
        // SdkRoot and any empty folder gets its default.
        s.Detect();
        return s;
    }

    public void Save()
    {
        // Creates DataDir if it is absent; File.Create then overwrites any earlier settings.xml.
        Directory.CreateDirectory(DataDir);
        using var f = File.Create(FilePath);
        Xml.Serialize(f, this);
    }

    private static string Exe(string root, string dir, string name)
    {
        var p = Path.Combine(root, dir, name);
        // The root check stops an empty root from turning into a relative path that happens to
        // exist under the working directory.
        return root != "" && File.Exists(p) ? p : "";
    }

    /// <summary>
    /// Requires both adb.exe and emulator.exe, so a folder holding only one is not an SDK. Null is
    /// rejected before Path.Combine could see it.
    /// </summary>
    public static bool IsSdk(string root) =>
        !string.IsNullOrEmpty(root) && Exe(root, "platform-tools", "adb.exe") != "" && Exe(root, "emulator", "emulator.exe") != "";

    public void Detect()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Tries ANDROID_SDK_ROOT, then ANDROID_HOME, then LocalApplicationData\Android\Sdk, and
        // takes the first one IsSdk accepts. Unset variables come back null and IsSdk rejects
        // them; if none passes, SdkRoot stays empty.
        if (SdkRoot == "")
            foreach (var r in new[] { Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT"), Environment.GetEnvironmentVariable("ANDROID_HOME"), Path.Combine(local, "Android", "Sdk") })
                if (IsSdk(r)) { SdkRoot = r; break; }
        if (AvdHome == "")
            AvdHome = Environment.GetEnvironmentVariable("ANDROID_AVD_HOME") is { Length: > 0 } avd ? avd
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android", "avd");
        if (ReceiveDir == "")
            ReceiveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyreDor");
        // These are recomputed on every call, even when SdkRoot was given, so an SdkRoot without
        // the tools leaves them empty.
        AdbExe = Exe(SdkRoot, "platform-tools", "adb.exe");
        EmulatorExe = Exe(SdkRoot, "emulator", "emulator.exe");
    }
}
