/*
 * Checks Settings persistence and SDK detection with DataDir redirected to a temporary folder, and
 * checks the L text table through reflection. The load tests call Load with no file, with a broken
 * file, and after a Save. The detection test changes ANDROID_SDK_ROOT and restores it in finally.
 * The last two tests read L's private S dictionary and scan the src folder for L.T and L.F keys,
 * then look each key up in every language.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SyreDor.Core;
using Xunit;

namespace SyreDor.Tests;

public class SettingsTests : TempTest
{
    private readonly string data;

    /// <summary>
    /// DataDir is static, so each test sets it before any Load or Save.
    /// </summary>
    public SettingsTests() { data = NewDir(); Settings.DataDir = data; }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var s = Settings.Load();
        // SdkRoot must be the real SDK path for AdbExe to be found again after reloading.
        s.SdkRoot = Sdk; s.AvdHome = "/avd"; s.ScrcpyDir = "/scrcpy"; s.ReceiveDir = "/received";
        s.Lang = "fr"; s.Profile = "performance"; s.Gpu = "auto";
        s.Save();

        var t = Settings.Load();
        Assert.Equal((Sdk, "/avd", "/scrcpy", "/received", "fr", "performance", "auto"),
            (t.SdkRoot, t.AvdHome, t.ScrcpyDir, t.ReceiveDir, t.Lang, t.Profile, t.Gpu));
        // AdbExe is not saved; Detect inside Load recomputes it.
        Assert.Equal(Path.Combine(Sdk, "platform-tools", "adb.exe"), t.AdbExe);
        Assert.Equal(3072, Profile.Get(t.Profile).RamMB);
        // Profile.Get falls back to lite for an unknown id.
        Assert.Equal("lite", Profile.Get("unknown").Id);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DefaultsWhenNoFileOrAnUnreadableOne(bool unreadable)
    {
        // Truncated XML makes Deserialize throw, and Load turns that into the defaults.
        if (unreadable) File.WriteAllText(Path.Combine(data, "settings.xml"), "<Settings><Lang>");
        var s = Settings.Load();
        Assert.Equal(("", "ar", "lite", "swiftshader_indirect"), (s.ScrcpyDir, s.Lang, s.Profile, s.Gpu));
        Assert.EndsWith(Path.Combine(".android", "avd"), s.AvdHome);
        Assert.EndsWith("SyreDor", s.ReceiveDir);
    }

    [Fact]
    public void DetectFindsTheSdkFromTheEnvironmentAndOnlyAWholeOne()
    {
        var half = NewDir();
        Directory.CreateDirectory(Path.Combine(half, "platform-tools"));
        // Only adb.exe is present, with no emulator, so IsSdk rejects the folder.
        File.WriteAllText(Path.Combine(half, "platform-tools", "adb.exe"), "");
        Assert.True(Settings.IsSdk(Sdk));
        Assert.False(Settings.IsSdk(half));
        Assert.False(Settings.IsSdk(""));

        var before = Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT");
        Environment.SetEnvironmentVariable("ANDROID_SDK_ROOT", Sdk);
        try
        {
            var s = new Settings();
            s.Detect();
            Assert.Equal(Sdk, s.SdkRoot);
            Assert.Equal(Path.Combine(Sdk, "emulator", "emulator.exe"), s.EmulatorExe);

            var none = NewDir();
            var other = new Settings { SdkRoot = none };
            other.Detect();
            // A given SdkRoot is kept even when it lacks the tools; only the executable paths come
            // out empty.
            Assert.Equal((none, "", ""), (other.SdkRoot, other.AdbExe, other.EmulatorExe));
            Assert.False(new Adb(() => other.AdbExe).Available);
        }
        finally { Environment.SetEnvironmentVariable("ANDROID_SDK_ROOT", before); }
    }

    [Fact]
    public void EveryTextHasThreeLanguagesWithTheSamePlaceholders()
    {
        // S maps each key to one text per language, and the assert expects three.
        var texts = (Dictionary<string, string[]>)typeof(L).GetField("S", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        foreach (var (key, t) in texts)
        {
            Assert.True(t.Length == 3, key);
            // Placeholders such as {0} are collected for each text as a sorted, distinct set.
            // Order and repeats may differ, but the set must be the same in all three languages.
            var marks = t.Select(x => string.Join(",", Regex.Matches(x, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(m => m)));
            Assert.True(marks.Distinct().Count() == 1, key);
        }
    }

    [Fact]
    public void EveryTextTheWindowsAskForIsThere()
    {
        var src = Path.GetFullPath(Path.Combine(Sdk, "..", "..", "src"));
        // Finds keys passed as literals to L.T or L.F in every source file, then adds keys built
        // at run time for profiles and SDK packages, which the regex cannot see.
        var keys = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"L\.[TF]\(""([^""]+)""[,)]").Select(m => m.Groups[1].Value))
            .Concat(Profile.All.Select(p => "p_" + p.Id))
            .Concat(new[] { "su_k_platform-tools", "su_k_emulator", "su_k_image" });
        foreach (var lang in new[] { "ar", "en", "fr" })
        {
            L.Lang = lang;
            // A result equal to the key itself is taken to mean the text is missing.
            foreach (var k in keys) Assert.NotEqual(k, L.T(k));
        }
        // L.Lang is static; setting it back to ar keeps later tests on the default language.
        L.Lang = "ar";
    }
}
