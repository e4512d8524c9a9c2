/*
 * Wraps the adb command-line tool. Every command builds one argument string and goes through Raw
 * to Proc.Run, with device commands prefixed by "-s serial" and device-side commands sent through
 * Shell. The parsers here split the returned output text into lines: Devices turns "devices -l"
 * into AdbDevice records, ListDir turns "ls -laL" into sorted RemoteEntry rows, and Packages reads
 * "pm list packages". Push, Pull and Install stream adb's output through Progress, which separates
 * percentage lines from other text. The adb path comes from the supplied delegate on every call,
 * so it can change between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SyreDor.Core
{
    /// <summary>一次 ADB 会话所指向的设备</summary>
    public sealed class AdbDevice
    {
        public string Serial = "";      // adb 序列号，如 emulator-5554
        public string State = "";       // device / offline / unauthorized
        public string Model = "";
        /// <summary>
        /// Emulators are recognised only by this serial prefix; any other serial counts as a
        /// physical device.
        /// </summary>
        public bool IsEmulator { get { return Serial.StartsWith("emulator-"); } }
        public bool Online { get { return State == "device"; } }
    }

    /// <summary>手机/模拟器里的一个目录项</summary>
    public sealed class RemoteEntry
    {
        public string Name { get; set; }
        public bool IsDir { get; set; }
        public long Size { get; set; }
        public string Date { get; set; }
        public string Icon { get { return IsDir ? "📁" : "📄"; } }
        /// <summary>
        /// Directories show no size text; files go through Fmt.Size.
        /// </summary>
        public string SizeText { get { return IsDir ? "" : Fmt.Size(Size); } }
    }

    public static class Fmt
    {
        /// <summary>
        /// Divides by 1024 per step and stops at the first unit under 1024, with GB as the largest
        /// unit. For example, 1536 gives "1.5 KB" and 5368709120 gives "5 GB". Negative values fall
        /// into the byte branch.
        /// </summary>
        public static string Size(long b)
        {
            if (b < 1024) return b + " B";
            double v = b / 1024.0;
            if (v < 1024) return v.ToString("0.#") + " KB";
            v /= 1024;
            if (v < 1024) return v.ToString("0.#") + " MB";
            return (v / 1024).ToString("0.##") + " GB";
        }
    }

    /// <summary>adb 命令集。所有远端路径都以 / 使用，不碰 Windows 的反斜杠目录。</summary>
    public sealed class Adb
    {
        /// <summary>
        /// Invoked on each use, so Available and every command see the current adb path.
        /// </summary>
        private readonly Func<string> _exe;
        public Adb(Func<string> exe) { _exe = exe; }

        /// <summary>
        /// False when the delegate yields null or empty. Only Devices checks this before running
        /// adb.
        /// </summary>
        public bool Available { get { return !string.IsNullOrEmpty(_exe()); } }

        /// <summary>给 shell 用的最严格引用：在任何设备的 toybox / ash 下都能得到理解。</summary>
        public static string RQ(string p) { return "'" + p.Replace("'", "'\\''") + "'"; }

        /// <summary>不带 -s 的裸调用</summary>
        public Task<ProcResult> Raw(string args, Action<string> onChunk = null,
            System.Threading.CancellationToken ct = default(System.Threading.CancellationToken), int timeoutMs = 0)
        {
            return Proc.Run(_exe(), args, onChunk, ct, timeoutMs: timeoutMs);
        }

        public Task<ProcResult> Shell(string serial, string cmd, int timeoutMs = 20000)
        {
            // The whole device-side command is quoted once with Proc.Q for the host command line.
            // Callers that embed paths or package names quote them with RQ first, so the device
            // shell sees each one as a single word.
            return Raw("-s " + Proc.Q(serial) + " shell " + Proc.Q(cmd), timeoutMs: timeoutMs);
        }

        public async Task<List<AdbDevice>> Devices()
        {
            var list = new List<AdbDevice>();
            if (!Available) return list;
            var r = await Raw("devices -l", timeoutMs: 15000);
            foreach (string line in r.Output.Split('\n'))
            {
                string s = line.Trim();
                // Skips the "List of devices" header and the daemon status lines that start with
                // '*'.
                if (s.Length == 0 || s.StartsWith("List of") || s.StartsWith("*")) continue;
                var t = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A line without a state column cannot be a device entry.
                if (t.Length < 2) continue;
                var d = new AdbDevice { Serial = t[0], State = t[1] };
                // Reads the model from the trailing key:value tokens; for example, model:Phone_X
                // becomes "Phone X".
                foreach (string kv in t) if (kv.StartsWith("model:")) d.Model = kv.Substring(6).Replace('_', ' ');
                list.Add(d);
            }
            return list;
        }

        /// <summary>模拟器的 AVD 名字</summary>
        public async Task<string> AvdName(string serial)
        {
            var r = await Raw("-s " + Proc.Q(serial) + " emu avd name", timeoutMs: 8000);
            foreach (string line in r.Output.Split('\n'))
            {
                string s = line.Trim();
                // The emulator console answers with the name followed by an OK line, so the first
                // non-empty line other than OK is the name. An empty string means no name came
                // back.
                if (s.Length > 0 && s != "OK") return s;
            }
            return "";
        }

        public async Task<bool> BootCompleted(string serial)
        {
            var r = await Shell(serial, "getprop sys.boot_completed", 8000);
            // Only the exact value 1 counts. Empty output from a device that is still booting, or
            // a failed command, gives false.
            return r.Output.Trim() == "1";
        }

        /// <summary>
        /// Captures the entry type character, the size (group 2), the date (3), the time (4) and
        /// the rest of the line as the name (5). A line whose size column is not a plain number
        /// does not match.
        /// </summary>
        private static readonly Regex LsLine = new Regex(
            @"^([\-dlcbps])\S{9,10}\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(\d{4}-\d{2}-\d{2})\s+(\d{2}:\d{2})\s(.*)$",
            RegexOptions.Compiled);

        /// <summary>列远端目录。返回 (条目, 出错文字)；list 为空且 err 为 null 时，说明目录本身是空的。</summary>
        public async Task<Tuple<List<RemoteEntry>, string>> ListDir(string serial, string path)
        {
            var list = new List<RemoteEntry>();
            // 末尾保证有一个 /：对符号链接目录 ls 会列出它指向的内容，不加就变成列出链接自身
            string dir = path.TrimEnd('/') + "/";
            // 2>&1 folds ls errors into the output so that the loop below can recognise them.
            var r = await Shell(serial, "ls -laL " + RQ(dir) + " 2>&1", 20000);
            string err = null;
            foreach (string raw in r.Output.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                var m = LsLine.Match(line);
                if (!m.Success)
                {
                    // Other unparsed lines, such as the "total" line, are ignored. If several
                    // error lines appear, the last one is kept.
                    if (line.Contains("No such file") || line.Contains("Permission denied") || line.Contains("Not a directory"))
                        err = line.Trim();
                    continue;
                }
                string kind = m.Groups[1].Value;
                string name = m.Groups[5].Value;
                // For a symlink that -L cannot follow, ls prints "name -> target"; only the name part is kept.
                if (kind == "l")
                {
                    int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
                    if (arrow > 0) name = name.Substring(0, arrow);
                }
                if (name == "." || name == "..") continue;
                long size;
                // A size that fails to parse stays 0.
                long.TryParse(m.Groups[2].Value, out size);
                // Every l entry is marked as a directory along with real directories.
                list.Add(new RemoteEntry
                {
                    Name = name,
                    IsDir = kind == "d" || kind == "l",
                    Size = size,
                    Date = m.Groups[3].Value + " " + m.Groups[4].Value
                });
            }
            // Directories come first, then names in case-insensitive ordinal order.
            list.Sort(delegate(RemoteEntry a, RemoteEntry b)
            {
                if (a.IsDir != b.IsDir) return a.IsDir ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // Once any entry was parsed, errors about individual items are not reported.
            if (list.Count > 0) err = null;
            return Tuple.Create(list, err);
        }

        /// <summary>
        /// Matches a progress prefix such as "[ 42%]" at the start of a chunk.
        /// </summary>
        private static readonly Regex Pct = new Regex(@"^\[\s*(\d+)%\]", RegexOptions.Compiled);

        /// <summary>
        /// Builds the per-chunk callback for transfers: a chunk starting with a percentage goes to
        /// onPct as an int, and anything else goes to onLine. Either callback may be null.
        /// </summary>
        private static Action<string> Progress(Action<int> onPct, Action<string> onLine)
        {
            return delegate(string s)
            {
                var m = Pct.Match(s);
                if (m.Success) { if (onPct != null) onPct(int.Parse(m.Groups[1].Value)); }
                else if (onLine != null) onLine(s);
            };
        }

        public Task<ProcResult> Push(string serial, string local, string remoteDir, Action<int> onPct, Action<string> onLine, System.Threading.CancellationToken ct)
        {
            // The trailing / marks the remote target as a directory, so the file keeps its own
            // name inside it.
            return Raw("-s " + Proc.Q(serial) + " push " + Proc.Q(local) + " " + Proc.Q(remoteDir.TrimEnd('/') + "/"), Progress(onPct, onLine), ct);
        }

        public Task<ProcResult> Pull(string serial, string remote, string local, Action<int> onPct, Action<string> onLine, System.Threading.CancellationToken ct)
        {
            // 去掉末尾的反斜杠，盘符根 (C:\) 除外
            if (local.Length > 3) local = local.TrimEnd('\\');
            // -a keeps the file timestamps and mode on the copy.
            return Raw("-s " + Proc.Q(serial) + " pull -a " + Proc.Q(remote) + " " + Proc.Q(local), Progress(onPct, onLine), ct);
        }

        public Task<ProcResult> Install(string serial, string apk, Action<int> onPct, Action<string> onLine, System.Threading.CancellationToken ct)
        {
            // -r replaces an already installed copy of the app instead of failing.
            return Raw("-s " + Proc.Q(serial) + " install -r " + Proc.Q(apk), Progress(onPct, onLine), ct);
        }

        public Task<ProcResult> Uninstall(string serial, string pkg)
        {
            // Given a fixed 60-second limit; the transfer commands instead take a cancellation
            // token.
            return Raw("-s " + Proc.Q(serial) + " uninstall " + Proc.Q(pkg), timeoutMs: 60000);
        }

        public async Task<List<string>> Packages(string serial)
        {
            var list = new List<string>();
            // -3 limits the list to third-party packages. Each line reads package:NAME, and the
            // 8-character prefix is cut off.
            foreach (string line in (await Shell(serial, "pm list packages -3", 20000)).Output.Split('\n'))
            {
                string p = line.Trim();
                if (p.StartsWith("package:")) list.Add(p.Substring(8));
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>拉起装好的应用，免得还要人再去桌面上点一下</summary>
        public Task<ProcResult> Launch(string serial, string pkg)
        {
            // Sends a single monkey event restricted to the launcher category, which opens the
            // app's launcher activity.
            return Shell(serial, "monkey -p " + RQ(pkg) + " -c android.intent.category.LAUNCHER 1", 20000);
        }

        /// <summary>只接受合法的包名片段；拒绝任何会被 shell 解释的字符</summary>
        public static bool SafePackage(string pkg) { return pkg != null && Regex.IsMatch(pkg, "^[A-Za-z0-9_.]+$"); }
    }
}
