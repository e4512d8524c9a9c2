/*
 * Builds a list of three Android SDK packages from Google's repository XML catalogs, and installs
 * each one into an SDK root folder. Fetch loads two catalogs, uses Pick to choose the stable
 * Windows x64 or host-independent archive for each fixed package path, and gathers license texts
 * by id. Install then downloads the archive to a .zip.part file, resuming a partial download with
 * an HTTP Range request. It checks the SHA-1 and extracts the archive into a scratch folder.
 * Finally, it moves the archive's top folder to its final place. Installed reports presence by
 * checking a single probe file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SyreDor.Core;

/// <summary>
/// حزمة في كتالوج أدوات أندرويد.
/// </summary>
public sealed class SdkPackage
{
    /// <summary>
    /// Key names the package and also its .zip.part and .extract working files under the root. Sha1
    /// is the hex digest that the downloaded archive must match, compared without regard to case.
    /// </summary>
    public string Key = "", Version = "", Url = "", Sha1 = "";
    /// <summary>
    /// The archive's size in bytes from the catalog. Install skips the download when the partial
    /// file is already at least this long, and uses it as the total for download progress.
    /// </summary>
    public long Size;
    /// <summary>
    /// A license id that looks up the license text in SdkCatalog.Licenses. It is empty when the
    /// catalog names none.
    /// </summary>
    public string License = "";
    /// <summary>
    /// The folder inside the archive that becomes FinalRel after extraction.
    /// </summary>
    public string TopFolder = "";
    /// <summary>
    /// The destination under the root, relative to it. Any existing folder there is replaced.
    /// </summary>
    public string FinalRel = "";
    /// <summary>
    /// A file under the root whose existence is taken to mean the package is installed.
    /// </summary>
    public string ProbeRel = "";
}

public sealed class SdkCatalog
{
    public List<SdkPackage> Packages = new();
    /// <summary>
    /// Maps each license id to its text. When both catalogs define the same id, the later one
    /// loaded wins.
    /// </summary>
    public Dictionary<string, string> Licenses = new();
}

/// <summary>
/// Google 的 Android 工具：读目录 → 下载（可续传）→ 校验 SHA-1 → 解压到 SDK 根目录。
/// </summary>
public static class SdkInstaller
{
    /// <summary>Google's SDK repository; the tests point it at their own server.</summary>
    public static string Base = "https://dl.google.com/android/repository/";

    /// <summary>
    /// A single client shared by every catalog and archive request.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Matches elements by local name, so the catalogs' XML namespaces do not need to be known. A
    /// null parent gives null rather than throwing.
    /// </summary>
    private static XElement Child(XElement e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    /// <summary>
    /// Returns the trimmed text, or "" when the element is absent, which lets Pick treat a missing
    /// host-os as matching any host.
    /// </summary>
    private static string Val(XElement e, string name) => Child(e, name)?.Value.Trim() ?? "";
    private static IEnumerable<XElement> All(XElement e, string name) => e.Elements().Where(x => x.Name.LocalName == name);

    /// <summary>
    /// Returns the catalog's root along with its URL, so that relative archive URLs in that catalog
    /// can be resolved against it. A non-success status throws HttpRequestException.
    /// </summary>
    private static async Task<Tuple<XElement, Uri>> Load(string url, CancellationToken ct)
    {
        using var r = await Http.GetAsync(url, ct);
        r.EnsureSuccessStatusCode();
        return Tuple.Create(XDocument.Parse(await r.Content.ReadAsStringAsync()).Root, new Uri(url));
    }

    /// <summary>The stable-channel package at path, with its Windows x64 (or any-host) archive.</summary>
    private static SdkPackage Pick(Tuple<XElement, Uri> file, string path, string key, string top, string final, string probe)
    {
        // Takes the first remotePackage with exactly this path attribute whose channelRef is
        // missing or equals channel-0. If none matches, an InvalidDataException carrying the path
        // is thrown.
        var pkg = All(file.Item1, "remotePackage").Where(e => (string)e.Attribute("path") == path)
            .FirstOrDefault(e => Child(e, "channelRef") is not { } c || (string)c.Attribute("ref") == "channel-0")
            ?? throw new InvalidDataException(path);
        // Takes the first archive, in document order, whose host-os is empty or windows and whose
        // host-arch is empty or x64.
        var archive = All(Child(pkg, "archives"), "archive")
            .FirstOrDefault(a => Val(a, "host-os") is "" or "windows" && Val(a, "host-arch") is "" or "x64")
            ?? throw new InvalidDataException(path);
        var zip = Child(archive, "complete");
        var rev = Child(pkg, "revision");
        // Version joins only the revision parts that are present, so major 34, minor 0 and no
        // micro gives "34.0". A relative url is resolved against the catalog's own URL, so entries
        // in the system-image catalog resolve under its folder. Sha1 takes the first checksum
        // typed sha1, or with no type at all, and throws if none exists. long.Parse throws when
        // the size is missing.
        return new SdkPackage
        {
            Key = key,
            Version = string.Join(".", new[] { "major", "minor", "micro" }.Select(n => Val(rev, n)).Where(v => v != "")),
            Url = new Uri(file.Item2, Val(zip, "url")).ToString(),
            Sha1 = All(zip, "checksum").First(c => ((string)c.Attribute("type") ?? "sha1") == "sha1").Value.Trim(),
            Size = long.Parse(Val(zip, "size")),
            License = (string)Child(pkg, "uses-license")?.Attribute("ref") ?? "",
            TopFolder = top, FinalRel = final, ProbeRel = probe
        };
    }

    /// <summary>
    /// Both catalogs must load, and every package must be found, or the whole fetch throws.
    /// Packages are added in a fixed order: platform tools, then emulator, then the system image.
    /// </summary>
    public static async Task<SdkCatalog> Fetch(CancellationToken ct)
    {
        var repo = await Load(Base + "repository2-3.xml", ct);
        var images = await Load(Base + "sys-img/android/sys-img2-3.xml", ct);
        // The system image is installed under system-images/android-28/default/x86_64, and its
        // archive's top folder is x86_64. That is why TopFolder differs from FinalRel for this
        // package only.
        string image = Path.Combine("system-images", "android-28", "default", "x86_64");
        var cat = new SdkCatalog();
        cat.Packages.Add(Pick(repo, "platform-tools", "platform-tools", "platform-tools", "platform-tools", Path.Combine("platform-tools", "adb.exe")));
        cat.Packages.Add(Pick(repo, "emulator", "emulator", "emulator", "emulator", Path.Combine("emulator", "emulator.exe")));
        cat.Packages.Add(Pick(images, "system-images;android-28;default;x86_64", "image", "x86_64", image, Path.Combine(image, "system.img")));
        foreach (var file in new[] { repo, images })
            foreach (var l in All(file.Item1, "license")) cat.Licenses[(string)l.Attribute("id")] = l.Value.Trim();
        return cat;
    }

    /// <summary>
    /// Checks only that the probe file exists. A package whose other files are missing still counts
    /// as installed.
    /// </summary>
    public static bool Installed(string root, SdkPackage p) => File.Exists(Path.Combine(root, p.ProbeRel));

    /// <summary>
    /// Downloads p next to root (resuming a partial file with a Range request), checks its SHA-1,
    /// extracts it and moves its top folder to FinalRel. progress gets (phase, done, total).
    /// Runs off the caller's thread; a cancelled or cut download keeps its partial file.
    /// </summary>
    public static Task Install(string root, SdkPackage p, Action<string, long, long> progress, CancellationToken ct) => Task.Run(async () =>
    {
        // Creates the root folder, because the partial archive and the extraction folder are both
        // kept under it.
        Directory.CreateDirectory(root);
        string zip = Path.Combine(root, p.Key + ".zip.part");
        // The length of any leftover partial file is the resume offset.
        long have = File.Exists(zip) ? new FileInfo(zip).Length : 0;
        // When the partial file already has Size bytes or more, no request is made and it goes
        // straight to verification. An oversized file fails the checksum and is deleted.
        if (have < p.Size)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, p.Url);
            // Asks for the bytes from offset have to the end. With have 1000, this sends the
            // header Range: bytes=1000-.
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole file again.
            if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
            using var src = await resp.Content.ReadAsStreamAsync();
            // Append continues a resumed download. Create truncates the file when starting over,
            // including when the server ignored the range.
            using var dst = new FileStream(zip, have > 0 ? FileMode.Append : FileMode.Create);
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                dst.Write(buf, 0, n);
                have += n;
                // Reports bytes written so far against the catalog size, once per buffer of up to
                // 80 KB.
                progress("download", have, p.Size);
            }
        }

        // The verify and extract phases follow the same progress contract. Verify reports 0, 0
        // because hashing gives no progress.
        progress("verify", 0, 0);
        string sum;
        using (var f = File.OpenRead(zip))
        using (var sha = SHA1.Create()) sum = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        // A mismatched archive is deleted so that the next attempt downloads it from byte zero
        // instead of resuming corrupt data.
        if (!sum.Equals(p.Sha1, StringComparison.OrdinalIgnoreCase)) { File.Delete(zip); throw new InvalidDataException("checksum"); }

        string tmp = Path.Combine(root, p.Key + ".extract");
        // Removes leftovers from an interrupted extraction so they do not mix with the new files.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        using (var z = ZipFile.OpenRead(zip))
        {
            int done = 0;
            foreach (var e in z.Entries)
            {
                // Cancellation is checked before each entry. When it stops here, the verified
                // archive is left in place for the next run.
                ct.ThrowIfCancellationRequested();
                string to = Path.Combine(tmp, e.FullName);
                // The parent folder is created for every entry, so the entry order in the archive
                // does not matter.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // Entries with an empty Name are folders. They only need the directory created
                // above.
                if (e.Name != "") e.ExtractToFile(to, true);
                // Counts entries, including folders, against the total entry count.
                progress("extract", ++done, z.Entries.Count);
            }
        }
        string final = Path.Combine(root, p.FinalRel);
        // Deletes any previous install at the destination, because Directory.Move fails when the
        // target already exists.
        if (Directory.Exists(final)) Directory.Delete(final, true);
        Directory.CreateDirectory(Path.GetDirectoryName(final));
        // Fails if the archive has no top folder named TopFolder. In that case the scratch folder
        // and the archive stay on disk.
        Directory.Move(Path.Combine(tmp, p.TopFolder), final);
        Directory.Delete(tmp, true);
        // The archive is deleted only after a successful move, so a failure before this point lets
        // the next call skip the download.
        File.Delete(zip);
    });
}
