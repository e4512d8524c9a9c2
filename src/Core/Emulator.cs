/*
 * Reads and writes Android virtual devices straight from disk. Each device is a top-level NAME.ini
 * that points to a NAME.avd folder holding config.ini. ListAvds parses both files into Avd
 * records, ListImages walks the SDK's system-images tree for usable images, and Create writes the
 * same two files so that ListAvds can read them back. Profile supplies the RAM and core presets
 * that StartArgs turns into emulator options. Parsing is lenient: a missing file or key becomes an
 * empty string or zero instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyreDor.Core
{
    /// <summary>一台虚拟机</summary>
    public sealed class Avd
    {
        public string Name = "";
        public string Dir = "";
        /// <summary>
        /// Falls back to Name when config.ini has no display name.
        /// </summary>
        public string Display = "";
        public string Image = "";      // 系统镜像
        public int RamMB;              // 内存 (MB)
        public int Cores;              // CPU 个数
        public int Api;                // 系统镜像的 Android API 级别
    }

    /// <summary>一个可选的系统镜像</summary>
    public sealed class SysImage
    {
        /// <summary>
        /// Ends with a directory separator; Create writes it as image.sysdir.1.
        /// </summary>
        public string Rel = "";  // 相对 SDK 根目录的路径
        public int Api;          // Android API 级别
        public string Tag = "";
        public string Abi = "";
        public override string ToString() { return "Android API " + Api + " - " + Tag + " - " + Abi; }
    }

    /// <summary>虚拟机的配置档：内存与 CPU 核数。</summary>
    public sealed class Profile
    {
        public string Id;
        public int RamMB;
        public int Cores;

        public Profile(string id, int ram, int cores)
        {
            Id = id; RamMB = ram; Cores = cores;
        }

        /// <summary>
        /// Order matters: Get falls back to the first entry.
        /// </summary>
        public static readonly Profile[] All = new[]
        {
            new Profile("lite",        1536, 2),
            new Profile("balanced",    2048, 2),
            new Profile("performance", 3072, 4)
        };

        /// <summary>
        /// The id must match exactly, case included.
        /// </summary>
        public static Profile Get(string id)
        {
            foreach (Profile p in All) if (p.Id == id) return p;
            return All[0]; // 默认选最省内存的「轻量」
        }
    }

    /// <summary>虚拟机的读写：Android 模拟器自己的目录格式（NAME.ini 与 NAME.avd\config.ini）。</summary>
    public static class Emulator
    {
        /// <summary>
        /// Splits each line at its first '=' and trims both sides. Lines with no '=', or with '='
        /// as the first character, are skipped. A later duplicate key overwrites an earlier one,
        /// and keys compare case-insensitively. A missing file yields an empty map.
        /// </summary>
        private static Dictionary<string, string> Ini(string file)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file)) return d;
            foreach (string line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string key) { return d.TryGetValue(key, out var v) ? v : ""; }

        /// <summary>
        /// Takes the first run of digits: "android-34" gives 34 and "2048M" gives 2048. A string
        /// with no digits gives 0.
        /// </summary>
        private static int Num(string s)
        {
            var m = Regex.Match(s, @"\d+");
            return m.Success ? int.Parse(m.Value) : 0;
        }

        public static List<Avd> ListAvds(string avdHome)
        {
            var list = new List<Avd>();
            if (string.IsNullOrEmpty(avdHome) || !Directory.Exists(avdHome)) return list;
            // Every *.ini directly under avdHome is treated as one device, named after the file.
            foreach (string ini in Directory.GetFiles(avdHome, "*.ini"))
            {
                var top = Ini(ini);
                string name = Path.GetFileNameWithoutExtension(ini);
                string dir = Get(top, "path");
                // When the path key is missing or points nowhere, falls back to the NAME.avd
                // folder next to the ini.
                if (!Directory.Exists(dir)) dir = Path.Combine(avdHome, name + ".avd");
                var cfg = Ini(Path.Combine(dir, "config.ini"));
                string display = Get(cfg, "avd.ini.displayname");
                // Api comes from target in the top-level file, so target=android-34 gives 34.
                list.Add(new Avd
                {
                    Name = name, Dir = dir, Display = display != "" ? display : name,
                    Image = Get(cfg, "image.sysdir.1"), RamMB = Num(Get(cfg, "hw.ramSize")),
                    Cores = Num(Get(cfg, "hw.cpu.ncore")), Api = Num(Get(top, "target"))
                });
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        public static List<SysImage> ListImages(string sdkRoot)
        {
            var list = new List<SysImage>();
            string images = string.IsNullOrEmpty(sdkRoot) ? "" : Path.Combine(sdkRoot, "system-images");
            if (!Directory.Exists(images)) return list;
            foreach (string api in Directory.GetDirectories(images, "android-*"))
                foreach (string tag in Directory.GetDirectories(api))
                    foreach (string abi in Directory.GetDirectories(tag))
                        if (File.Exists(Path.Combine(abi, "system.img")))
                            list.Add(new SysImage
                            {
                                Rel = abi.Substring(sdkRoot.TrimEnd('\\', '/').Length + 1) + Path.DirectorySeparatorChar,
                                Api = Num(Path.GetFileName(api)), Tag = Path.GetFileName(tag), Abi = Path.GetFileName(abi)
                            });
            return list;
        }

        public static string StartArgs(Avd avd, Profile profile, string gpu)
        {
            // RAM and cores come from the chosen profile, not from the device's config.ini; gpu is
            // passed on as given.
            return Proc.Args("-avd", avd.Name, "-memory", profile.RamMB.ToString(), "-cores", profile.Cores.ToString(), "-gpu", gpu);
        }

        /// <summary>
        /// Letters, digits and underscore only; the name becomes a folder name, an ini file name
        /// and the -avd argument.
        /// </summary>
        public static bool ValidName(string name) { return name != null && Regex.IsMatch(name, "^[A-Za-z0-9_]+$"); }

        public static void Create(string avdHome, string name, SysImage image, int ramMB, int cores, int width, int height, int dpi, int dataGB)
        {
            // Files already present under the same name are overwritten.
            string dir = Path.Combine(avdHome, name + ".avd");
            Directory.CreateDirectory(dir);
            // Derives hw.cpu.arch from the ABI: arm64-v8a gives arm64, armeabi-v7a gives arm, and
            // x86 or x86_64 pass through unchanged.
            string arch = image.Abi.StartsWith("arm64") ? "arm64" : image.Abi.StartsWith("armeabi") ? "arm" : image.Abi;
            File.WriteAllLines(Path.Combine(dir, "config.ini"), new[]
            {
                "AvdId=" + name, "avd.ini.displayname=" + name, "avd.ini.encoding=UTF-8",
                "image.sysdir.1=" + image.Rel, "abi.type=" + image.Abi, "hw.cpu.arch=" + arch, "tag.id=" + image.Tag,
                "hw.ramSize=" + ramMB, "hw.cpu.ncore=" + cores,
                "hw.lcd.width=" + width, "hw.lcd.height=" + height, "hw.lcd.density=" + dpi,
                "disk.dataPartition.size=" + dataGB + "G"
            });
            // Stores the absolute folder path and target=android-API, which ListAvds reads back as
            // Dir and Api.
            File.WriteAllLines(Path.Combine(avdHome, name + ".ini"), new[]
            {
                "avd.ini.encoding=UTF-8", "path=" + dir, "target=android-" + image.Api
            });
        }

        /// <summary>
        /// Sums the length of every file in the tree; a missing folder counts as 0.
        /// </summary>
        public static long DirSize(string dir)
        {
            if (!Directory.Exists(dir)) return 0;
            return new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>
        /// Removes the data folder recursively, then the top-level ini; File.Delete does not throw
        /// if the ini is already gone.
        /// </summary>
        public static void Delete(string avdHome, Avd avd)
        {
            if (Directory.Exists(avd.Dir)) Directory.Delete(avd.Dir, true);
            File.Delete(Path.Combine(avdHome, avd.Name + ".ini"));
        }
    }
}
