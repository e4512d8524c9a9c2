/*
 * Checks Emulator's static helpers against the SDK under stubs/sdk and an empty temporary home
 * folder. It covers finding system images, creating a virtual device and reading it back, sizing
 * and deleting it, validating names, and building start arguments. Each test gets its own home
 * from NewDir, so created devices never meet.
 */
using System.IO;
using System.Linq;
using SyreDor.Core;
using Xunit;

namespace SyreDor.Tests;

public class EmulatorTests : TempTest
{
    private readonly string home;

    public EmulatorTests() { home = NewDir(); }

    /// <summary>
    /// Single fails unless the SDK holds exactly one image.
    /// </summary>
    private static SysImage Image => Emulator.ListImages(Sdk).Single();

    [Fact]
    public void ListImagesFindsTheFoldersThatHoldAnImage()
    {
        Assert.Equal((28, "default", "x86_64"), (Image.Api, Image.Tag, Image.Abi));
        Assert.True(File.Exists(Path.Combine(Sdk, Image.Rel, "system.img")));

        // A folder in the image layout but without system.img is not listed, and an empty root
        // lists nothing.
        Directory.CreateDirectory(Path.Combine(home, "system-images", "android-30", "google_apis", "x86_64"));
        Assert.Empty(Emulator.ListImages(home));
        Assert.Empty(Emulator.ListImages(""));
    }

    [Fact]
    public void ADeviceMadeByCreateIsReadBack()
    {
        Emulator.Create(home, "QF_Lite", Image, 1536, 2, 720, 1280, 320, 8);
        var a = Emulator.ListAvds(home).Single();
        // Display equals Name here, Dir is Name plus .avd under home, and Image is the image's
        // relative path.
        Assert.Equal(("QF_Lite", "QF_Lite", Path.Combine(home, "QF_Lite.avd"), Image.Rel, 1536, 2, 28),
            (a.Name, a.Display, a.Dir, a.Image, a.RamMB, a.Cores, a.Api));
        var config = File.ReadAllLines(Path.Combine(a.Dir, "config.ini"));
        // The last four Create arguments become width, height, density and data partition size
        // with a G suffix.
        foreach (var line in new[] { "hw.lcd.width=720", "hw.lcd.height=1280", "hw.lcd.density=320", "disk.dataPartition.size=8G", "abi.type=x86_64", "hw.cpu.arch=x86_64", "tag.id=default" })
            Assert.Contains(line, config);
    }

    [Fact]
    public void ListAvdsOfAMissingFolderIsEmpty()
    {
        Assert.Empty(Emulator.ListAvds(Path.Combine(home, "missing")));
    }

    [Fact]
    public void DeleteRemovesBothPartsThatDirSizeCounted()
    {
        Emulator.Create(home, "QF_Lite", Image, 1536, 2, 480, 800, 240, 6);
        var a = Emulator.ListAvds(home).Single();
        File.WriteAllBytes(Path.Combine(a.Dir, "userdata-qemu.img"), new byte[5000]);
        // DirSize sums the files in the device folder: 5000 bytes plus config.ini.
        Assert.Equal(5000 + new FileInfo(Path.Combine(a.Dir, "config.ini")).Length, Emulator.DirSize(a.Dir));

        Emulator.Delete(home, a);
        // Delete leaves home with no entries at all, and DirSize of the now-missing folder is 0.
        Assert.Empty(Directory.GetFileSystemEntries(home));
        Assert.Equal(0, Emulator.DirSize(a.Dir));
    }

    [Theory]
    [InlineData("QF_Lite", true)]
    [InlineData("", false)]
    [InlineData("QF Lite", false)]
    [InlineData("QF/Lite", false)]
    public void ValidNameTakesLettersDigitsAndUnderscore(string name, bool valid)
    {
        Assert.Equal(valid, Emulator.ValidName(name));
    }

    [Fact]
    public void StartArgsCarryTheProfileAndTheGraphicsMode()
    {
        var a = new Avd { Name = "QF_Lite" };
        // The performance profile supplies 3072 MB and 4 cores, and the gpu mode is passed through
        // as given.
        Assert.Equal("-avd QF_Lite -memory 3072 -cores 4 -gpu auto", Emulator.StartArgs(a, Profile.Get("performance"), "auto"));
    }
}
