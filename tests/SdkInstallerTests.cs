/*
 * Serves package catalogues and in-memory zip archives from a local HttpListener, and points
 * SdkInstaller.Base at it. The tests check that Fetch chooses the right archives and that Install
 * downloads, verifies and unpacks them. RepoServer answers each path from its Files map and
 * records every request with its Range header. It honours a resume offset with a 206 reply and can
 * cut one zip download short. The test constructor builds the archives and both catalogues, so
 * each test starts with a fresh server and an empty root folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SyreDor.Core;
using Xunit;

namespace SyreDor.Tests;

/// <summary>Google's SDK repository in small: its two catalogues and archives made here, on 127.0.0.1.</summary>
public sealed class RepoServer : IDisposable
{
    private readonly HttpListener http = new();
    public readonly string Url;
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>Each request: "path range".</summary>
    public readonly List<string> Requests = new();
    /// <summary>When above 0, the next archive is cut after this many bytes.</summary>
    public int CutAfter;

    public RepoServer()
    {
        // Binding port 0 yields a free loopback port, which is released again because HttpListener
        // needs a fixed URL prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        http.Prefixes.Add(Url);
        http.Start();
        // Requests are served on a background task until Dispose closes the listener.
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // GetContextAsync fails once the listener is closed, and that ends the loop.
            try { c = await http.GetContextAsync(); } catch (Exception) { return; }
            var path = c.Request.Url!.AbsolutePath.TrimStart('/');
            var range = c.Request.Headers["Range"];
            lock (Requests) Requests.Add(path + " " + range);
            // Paths missing from Files, such as x86_64-28_google.zip, answer 404.
            if (!Files.TryGetValue(path, out var data)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
            // Only the open-ended form bytes=N- is parsed: "bytes=80000-" gives from 80000, and no
            // header means the whole file.
            int from = range == null ? 0 : int.Parse(range.Replace("bytes=", "").TrimEnd('-'));
            if (from > 0)
            {
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
            }
            // The content length is the full remainder even when the body is cut, so the client
            // sees a short read.
            c.Response.ContentLength64 = data.Length - from;
            // Only one .zip reply is cut, because CutAfter goes back to 0 and the retry gets the
            // full body. With CutAfter at 80,000, that many bytes are flushed, and after 300 ms,
            // which gives them time to reach the client, the connection is aborted.
            if (CutAfter > 0 && path.EndsWith(".zip"))
            {
                c.Response.OutputStream.Write(data, from, CutAfter);
                c.Response.OutputStream.Flush();
                CutAfter = 0;
                await Task.Delay(300);
                c.Response.Abort();
                continue;
            }
            c.Response.OutputStream.Write(data, from, data.Length - from);
            c.Response.Close();
        }
    }

    public void Dispose() => http.Close();
}

public class SdkInstallerTests : TempTest
{
    private readonly RepoServer server = new();
    private readonly string root;

    /// <summary>
    /// Builds a zip with one top folder holding one stored file of random bytes. Seeding with size
    /// makes each archive the same on every run, and NoCompression keeps the zip slightly larger
    /// than size.
    /// </summary>
    private static byte[] Zip(string top, string file, int size)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            z.CreateEntry(top + "/");
            using var s = z.CreateEntry(top + "/" + file, CompressionLevel.NoCompression).Open();
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            s.Write(bytes);
        }
        return ms.ToArray();
    }

    private static string Sha1(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// The default host is Windows x64; the empty host given for images writes no host elements.
    /// </summary>
    private string Archive(string name, byte[] zip, string host = "<host-os>windows</host-os><host-arch>x64</host-arch>") =>
        $"<archive><complete><size>{zip.Length}</size><checksum type=\"sha1\">{Sha1(zip)}</checksum><url>{name}</url></complete>{host}</archive>";

    /// <summary>
    /// A null channel writes no channelRef.
    /// </summary>
    private static string Package(string path, string rev, string channel, string license, params string[] archives) =>
        $"<remotePackage path=\"{path}\"><revision>{rev}</revision><display-name>{path}</display-name><uses-license ref=\"{license}\"/>"
        + (channel == null ? "" : $"<channelRef ref=\"{channel}\"/>") + "<archives>" + string.Concat(archives) + "</archives></remotePackage>";

    private static string Catalogue(string body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><sdk:sdk-repository xmlns:sdk=\"http://schemas.android.com/sdk/android/repo/repository2/03\""
        + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" + body + "</sdk:sdk-repository>";

    public SdkInstallerTests()
    {
        root = NewDir();
        // Base is static and shared by every test, which relies on the tests running one at a
        // time.
        SdkInstaller.Base = server.Url;
        var adb = Zip("platform-tools", "adb.exe", 1000);
        var emu = Zip("emulator", "emulator.exe", 200_000);
        var canary = Zip("emulator", "emulator.exe", 3000);
        var linux = Zip("emulator", "emulator", 4000);
        var image = Zip("x86_64", "system.img", 5000);
        server.Files["platform-tools-win.zip"] = adb;
        server.Files["emulator-windows_x64.zip"] = emu;
        server.Files["emulator-canary.zip"] = canary;
        server.Files["emulator-linux.zip"] = linux;
        server.Files["sys-img/android/x86_64-28_r04.zip"] = image;
        // The emulator has a 36.1.2 release on channel-3 ("canary") and a 35.2.10 release on
        // channel-0 ("stable") with Linux, Windows aarch64 and Windows x64 archives. Fetch is
        // expected to pick the Windows x64 archive of 35.2.10 and its license.
        server.Files["repository2-3.xml"] = System.Text.Encoding.UTF8.GetBytes(Catalogue(
            "<license id=\"android-sdk-license\" type=\"text\">SDK terms</license>"
            + "<channel id=\"channel-0\">stable</channel><channel id=\"channel-3\">canary</channel>"
            + Package("emulator", "<major>36</major><minor>1</minor><micro>2</micro>", "channel-3", "android-sdk-preview-license", Archive("emulator-canary.zip", canary))
            + Package("emulator", "<major>35</major><minor>2</minor><micro>10</micro>", "channel-0", "android-sdk-license",
                Archive("emulator-linux.zip", linux, "<host-os>linux</host-os>"),
                Archive("emulator-canary.zip", canary, "<host-os>windows</host-os><host-arch>aarch64</host-arch>"),
                Archive("emulator-windows_x64.zip", emu))
            + Package("platform-tools", "<major>35</major><minor>0</minor><micro>2</micro>", "channel-0", "android-sdk-license",
                Archive("platform-tools-win.zip", adb, "<host-os>windows</host-os>"))));
        // The image catalogue lists a google_apis and a default image for API 28; the tests expect
        // the default one, version 4, under its own license.
        server.Files["sys-img/android/sys-img2-3.xml"] = System.Text.Encoding.UTF8.GetBytes(Catalogue(
            "<license id=\"android-sdk-arm-dbt-license\" type=\"text\">Image terms</license>"
            + Package("system-images;android-28;google_apis;x86_64", "<major>9</major>", null, "android-sdk-license", Archive("x86_64-28_google.zip", image, ""))
            + Package("system-images;android-28;default;x86_64", "<major>4</major>", null, "android-sdk-arm-dbt-license", Archive("x86_64-28_r04.zip", image, ""))));
    }

    public override void Dispose() { server.Dispose(); base.Dispose(); }

    [Fact]
    public async Task FetchPicksTheStableWindowsArchives()
    {
        var cat = await SdkInstaller.Fetch(CancellationToken.None);
        var image = Path.Combine("system-images", "android-28", "default", "x86_64");
        // Packages are expected in this order and with these keys.
        Assert.Equal(new[] { "platform-tools", "emulator", "image" }, cat.Packages.Select(p => p.Key));
        var emu = cat.Packages[1];
        var zip = server.Files["emulator-windows_x64.zip"];
        Assert.Equal(("35.2.10", server.Url + "emulator-windows_x64.zip", Sha1(zip), (long)zip.Length, "android-sdk-license"),
            (emu.Version, emu.Url, emu.Sha1, emu.Size, emu.License));
        // TopFolder is the zip's top folder; for the emulator, FinalRel under root equals it and
        // ProbeRel names the executable inside.
        Assert.Equal(("emulator", "emulator", Path.Combine("emulator", "emulator.exe")), (emu.TopFolder, emu.FinalRel, emu.ProbeRel));
        var img = cat.Packages[2];
        Assert.Equal(("4", server.Url + "sys-img/android/x86_64-28_r04.zip", "android-sdk-arm-dbt-license"), (img.Version, img.Url, img.License));
        // The image's top folder x86_64 is expected to end at
        // system-images/android-28/default/x86_64, with system.img as its probe file.
        Assert.Equal(("x86_64", image, Path.Combine(image, "system.img")), (img.TopFolder, img.FinalRel, img.ProbeRel));
        Assert.Equal(("platform-tools", Path.Combine("platform-tools", "adb.exe")), (cat.Packages[0].TopFolder, cat.Packages[0].ProbeRel));
        Assert.Equal("SDK terms", cat.Licenses["android-sdk-license"]);
        Assert.Equal("Image terms", cat.Licenses["android-sdk-arm-dbt-license"]);
    }

    [Fact]
    public async Task InstallLaysEachPackageAtItsPlace()
    {
        var phases = new HashSet<string>();
        foreach (var p in (await SdkInstaller.Fetch(CancellationToken.None)).Packages)
        {
            Assert.False(SdkInstaller.Installed(root, p));
            // Collects the phase names reported through progress; all three must appear over the
            // whole run.
            await SdkInstaller.Install(root, p, (phase, done, total) => { lock (phases) phases.Add(phase); }, CancellationToken.None);
            Assert.True(SdkInstaller.Installed(root, p));
        }
        Assert.True(Settings.IsSdk(root));
        Assert.Equal(28, Emulator.ListImages(root).Single().Api);
        // No loose files remain in root, so the downloaded archives do not stay beside the
        // extracted folders.
        Assert.Empty(Directory.GetFiles(root));
        Assert.Equal(new[] { "download", "extract", "verify" }, phases.OrderBy(p => p));
    }

    [Fact]
    public async Task AWrongChecksumThrowsAndLeavesNoArchive()
    {
        var p = (await SdkInstaller.Fetch(CancellationToken.None)).Packages[0];
        p.Sha1 = new string('0', 40);
        // A mismatched checksum throws InvalidDataException with the message "checksum".
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => SdkInstaller.Install(root, p, (_, _, _) => { }, CancellationToken.None));
        Assert.Equal("checksum", e.Message);
        // Root stays empty: neither the bad archive nor any extracted folder is kept.
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Assert.False(SdkInstaller.Installed(root, p));
    }

    [Fact]
    public async Task ACutDownloadResumesWithARangeRequest()
    {
        var p = (await SdkInstaller.Fetch(CancellationToken.None)).Packages[1];
        // The emulator zip is just over 200,000 bytes, so cutting at 80,000 leaves a partial file.
        server.CutAfter = 80_000;
        await Assert.ThrowsAnyAsync<Exception>(() => SdkInstaller.Install(root, p, (_, _, _) => { }, CancellationToken.None));
        // The partial download is the only file in root, and its length lies between 1 and one
        // byte short of the full size.
        var part = new FileInfo(Directory.GetFiles(root).Single()).Length;
        Assert.InRange(part, 1, p.Size - 1);

        // The second Install continues from the partial file, which the recorded "bytes=N-"
        // request below confirms.
        await SdkInstaller.Install(root, p, (_, _, _) => { }, CancellationToken.None);
        Assert.True(SdkInstaller.Installed(root, p));
        Assert.Contains("emulator-windows_x64.zip bytes=" + part + "-", server.Requests);
    }
}
