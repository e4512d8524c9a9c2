/*
 * Drives Adb, Emulator and Proc against the SDK under stubs/sdk, with each device described by a
 * folder under a temporary directory named in SYREDOR_DEVICES. The constructor sets that variable
 * and builds Settings through Detect, so cfg.AdbExe and cfg.EmulatorExe point into that SDK. Phone
 * writes a serial's folder: a state file, a model file, and fs/sdcard, whose contents the tests
 * treat as the device's /sdcard. The tests cover device listing, emulator boot and shutdown,
 * pushing and pulling files, shell commands, screenshots, and installing and removing apps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyreDor.Core;
using Xunit;

namespace SyreDor.Tests;

/// <summary>The device jobs, through Core as the main window calls it, on the stand-ins in stubs/sdk.</summary>
public class DeviceTests : TempTest
{
    private readonly string devices;
    private readonly Settings cfg;
    private readonly Adb adb;

    public DeviceTests()
    {
        devices = NewDir();
        // The variable is process-wide, which is one reason the assembly runs tests one at a time.
        // A fresh folder per test keeps phones from leaking between tests.
        Environment.SetEnvironmentVariable("SYREDOR_DEVICES", devices);
        cfg = new Settings { SdkRoot = Sdk, AvdHome = NewDir() };
        cfg.Detect();
        // Adb gets a delegate rather than a string, so it reads AdbExe at call time.
        adb = new Adb(() => cfg.AdbExe);
    }

    /// <summary>Attaches a phone; returns the host folder of its /sdcard.</summary>
    private string Phone(string serial, string state = "device", string model = "")
    {
        var sdcard = Path.Combine(devices, serial, "fs", "sdcard");
        Directory.CreateDirectory(sdcard);
        // The state defaults to "device"; any other text, such as "unauthorized", is listed but
        // the phone is not Online.
        File.WriteAllText(Path.Combine(devices, serial, "state"), state);
        File.WriteAllText(Path.Combine(devices, serial, "model"), model);
        return sdcard;
    }

    [Fact]
    public async Task PhonesAreListedWithModelAndState()
    {
        // The model is written with an underscore and expected back as "Pixel 7" with a space.
        Phone("R58M", model: "Pixel_7");
        Phone("ZX1", "unauthorized");
        var list = await adb.Devices();
        var pixel = list.Single(d => d.Serial == "R58M");
        // A phone serial is not an emulator; the emulator test below expects the serial
        // emulator-5554 for that.
        Assert.Equal(("Pixel 7", true, false), (pixel.Model, pixel.Online, pixel.IsEmulator));
        var other = list.Single(d => d.Serial == "ZX1");
        Assert.Equal(("unauthorized", false), (other.State, other.Online));
    }

    [Fact]
    public async Task AVirtualDeviceStartsBootsAndStops()
    {
        // The arguments are RAM in MB, cores, width, height, density and data size in GB, as
        // EmulatorTests reads them back from config.ini. The image is the only one the SDK holds.
        Emulator.Create(cfg.AvdHome, "QF_Lite", Emulator.ListImages(cfg.SdkRoot).Single(), 1536, 2, 480, 800, 240, 6);
        var avd = Emulator.ListAvds(cfg.AvdHome).Single();
        // The emulator gets the SDK and AVD folders through its environment, so it finds QF_Lite
        // in the temporary AvdHome.
        var env = new Dictionary<string, string> { ["ANDROID_SDK_ROOT"] = cfg.SdkRoot, ["ANDROID_HOME"] = cfg.SdkRoot, ["ANDROID_AVD_HOME"] = cfg.AvdHome };
        var lines = new List<string>();
        // Output lines arrive from another thread, hence the lock; the run task completes when the
        // emulator process exits.
        var run = Proc.Run(cfg.EmulatorExe, Emulator.StartArgs(avd, Profile.Get(cfg.Profile), cfg.Gpu), l => { lock (lines) lines.Add(l); }, env: env);

        AdbDevice dev = null;
        // Polls up to 100 times at 100 ms, about 10 seconds, until an online emulator reports boot
        // completed. BootCompleted is only asked once a device has been found.
        for (int i = 0; i < 100 && !(dev != null && await adb.BootCompleted(dev.Serial)); i++)
        {
            await Task.Delay(100);
            dev = (await adb.Devices()).FirstOrDefault(d => d.IsEmulator && d.Online);
        }
        // dev?.Serial lets a timed-out boot fail here as an unequal value rather than a null
        // reference.
        Assert.Equal("emulator-5554", dev?.Serial);
        Assert.Equal("QF_Lite", await adb.AvdName(dev.Serial));
        Assert.True(await adb.BootCompleted(dev.Serial));

        // Proc.Q quotes the serial, and "emu kill" asks the emulator to exit; the next line waits
        // up to 10 seconds for that exit.
        await adb.Raw("-s " + Proc.Q(dev.Serial) + " emu kill");
        // WhenAny returns the run task itself only if the process ended before the delay did.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        Assert.Equal(0, (await run).Code);
        Assert.Contains(lines, l => l.Contains("boot completed"));
        Assert.Empty(await adb.Devices());
    }

    [Fact]
    public async Task ListDirShowsFoldersFirstThenFilesSortedAndTheErrorOfAMissingFolder()
    {
        var sd = Phone("R58M");
        File.WriteAllText(Path.Combine(sd, "b.txt"), "12345");
        File.WriteAllText(Path.Combine(sd, "a photo.jpg"), "123");
        Directory.CreateDirectory(Path.Combine(sd, "Music"));
        // The link points at Music and is expected to be listed as a folder.
        File.CreateSymbolicLink(Path.Combine(sd, "Link"), "Music");

        var (list, err) = await adb.ListDir("R58M", "/sdcard");
        Assert.Null(err);
        // Folders come first, then files, each group in name order: Link before Music, and "a
        // photo.jpg" before "b.txt".
        Assert.Equal(new[] { "Link", "Music", "a photo.jpg", "b.txt" }, list.Select(e => e.Name));
        Assert.Equal(new[] { true, true, false, false }, list.Select(e => e.IsDir));
        // Sizes are text: the three-byte file reads "3 B", and a folder has no size text.
        Assert.Equal(("3 B", ""), (list[2].SizeText, list[1].SizeText));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d$", list[2].Date);

        // A missing folder gives an empty list plus the device's error text, not an exception.
        var (none, missing) = await adb.ListDir("R58M", "/sdcard/nope");
        Assert.Empty(none);
        Assert.Contains("No such file or directory", missing);
    }

    [Fact]
    public async Task PushThenPullOfAFileAndAFolderComeBackTheSame()
    {
        Phone("R58M");
        var pc = NewDir();
        var file = Path.Combine(pc, "photo 1.jpg");
        // 70,000 seeded random bytes are the same on every run and let the round trip be checked
        // byte for byte.
        var bytes = new byte[70_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(file, bytes);
        var folder = Path.Combine(pc, "album");
        Directory.CreateDirectory(Path.Combine(folder, "2024"));
        File.WriteAllText(Path.Combine(folder, "2024", "note.txt"), "hello");

        Assert.True((await adb.Push("R58M", file, "/sdcard/Download", null, null, CancellationToken.None)).Ok);
        // The trailing slash on the target puts the folder inside Download as album, which the
        // later pull of /sdcard/Download/album relies on.
        Assert.True((await adb.Push("R58M", folder, "/sdcard/Download/", null, null, CancellationToken.None)).Ok);
        // Adb.RQ quotes the path for the device shell, which the space in the name needs; stat
        // reports the size as stored on the device.
        var size = await adb.Shell("R58M", "stat -c %s " + Adb.RQ("/sdcard/Download/photo 1.jpg") + " 2>/dev/null", timeoutMs: 5000);
        Assert.Equal(bytes.Length.ToString(), size.Output.Trim());

        var back = NewDir();
        Assert.True((await adb.Pull("R58M", "/sdcard/Download/photo 1.jpg", back, null, null, CancellationToken.None)).Ok);
        Assert.True((await adb.Pull("R58M", "/sdcard/Download/album", back, null, null, CancellationToken.None)).Ok);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(back, "photo 1.jpg")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(back, "album", "2024", "note.txt")));

        // A failed pull returns Ok false with the device's error in Output.
        var lost = await adb.Pull("R58M", "/sdcard/nope.jpg", back, null, null, CancellationToken.None);
        Assert.False(lost.Ok);
        Assert.Contains("No such file or directory", lost.Output);
    }

    [Fact]
    public async Task NewFolderAndDeleteOnTheDevice()
    {
        Phone("R58M");
        // RQ has to carry the single quotes inside the name as well as the spaces.
        await adb.Shell("R58M", "mkdir -p " + Adb.RQ("/sdcard/My 'new' folder") + " 2>&1");
        Assert.Equal("My 'new' folder", (await adb.ListDir("R58M", "/sdcard")).Item1.Single(e => e.IsDir).Name);

        var r = await adb.Shell("R58M", "rm -rf " + Adb.RQ("/sdcard/My 'new' folder") + " 2>&1", timeoutMs: 120000);
        // rm -rf prints nothing on success, and 2>&1 would put any error into Output.
        Assert.Equal("", r.Output.Trim());
        Assert.Empty((await adb.ListDir("R58M", "/sdcard")).Item1);
    }

    [Fact]
    public async Task AScreenshotIsSavedOnThePc()
    {
        Phone("R58M");
        var local = Path.Combine(NewDir(), "screenshot.png");
        // A hidden temporary file on the device is removed after the pull, so /sdcard ends empty,
        // as the last assert checks.
        await adb.Shell("R58M", "screencap -p /sdcard/.syredor_shot.png");
        var r = await adb.Pull("R58M", "/sdcard/.syredor_shot.png", local, null, null, CancellationToken.None);
        await adb.Shell("R58M", "rm -f /sdcard/.syredor_shot.png");
        Assert.True(r.Ok);
        // These four bytes are the start of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(local).Take(4));
        Assert.Empty((await adb.ListDir("R58M", "/sdcard")).Item1);
    }

    [Fact]
    public async Task AnAppIsInstalledListedOpenedAndUninstalled()
    {
        Phone("R58M");
        var apk = Path.Combine(NewDir(), "notes.apk");
        // A minimal APK: a zip whose manifest names the package that Packages is expected to
        // report.
        using (var z = ZipFile.Open(apk, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("AndroidManifest.xml").Open()))
            w.Write("<manifest package=\"com.example.notes\"/>");

        var r = await adb.Install("R58M", apk, null, null, CancellationToken.None);
        Assert.True(r.Ok && r.Output.Contains("Success"), r.Output);
        var pkg = (await adb.Packages("R58M")).Single();
        Assert.Equal("com.example.notes", pkg);
        // SafePackage accepts a plain dotted name and rejects one carrying shell syntax.
        Assert.True(Adb.SafePackage(pkg));
        Assert.False(Adb.SafePackage("com.x; rm -rf /"));
        Assert.True((await adb.Launch("R58M", pkg)).Ok);
        Assert.Contains("Success", (await adb.Uninstall("R58M", pkg)).Output);
        Assert.Empty(await adb.Packages("R58M"));
    }

    [Fact]
    public async Task AFileThatIsNotAnApkFailsToInstall()
    {
        Phone("R58M");
        var apk = Path.Combine(NewDir(), "fake.apk");
        // Plain text rather than a zip, so the install fails with the parse error checked below.
        File.WriteAllText(apk, "not a zip");
        var r = await adb.Install("R58M", apk, null, null, CancellationToken.None);
        Assert.False(r.Ok);
        Assert.Contains("INSTALL_PARSE_FAILED_NOT_APK", r.Output);
        Assert.Empty(await adb.Packages("R58M"));
    }

    [Fact]
    public async Task DiagnosticsAskTheEmulatorAboutAcceleration()
    {
        // ToString joins the API level, tag and ABI.
        Assert.Equal("Android API 28 - default - x86_64", Emulator.ListImages(cfg.SdkRoot).Single().ToString());
        var ac = await Proc.Run(cfg.EmulatorExe, "-accel-check", timeoutMs: 20000);
        // Drops blank lines and lines that are only "accel", "accel:" or "0", so the check needs
        // at least one line of real text.
        var lines = ac.Output.Split('\n').Select(x => x.Trim()).Where(x => x != "" && x != "accel" && x != "accel:" && x != "0");
        Assert.NotEmpty(lines);
    }
}
