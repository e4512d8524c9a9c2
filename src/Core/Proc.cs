/*
 * Starts external executables and gathers their stdout and stderr into one text result. Q and Args
 * turn separate arguments into a single Windows command-line string. Run starts the process on a
 * pool thread and drains both streams on two more tasks into one buffer shared under a lock. It
 * also polls for exit, so cancellation or a timeout can kill the process. The result holds the
 * exit code, or a negative marker when Run itself failed or killed the process, together with
 * every collected line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyreDor.Core;

/// <summary>
/// What Run collected. Code is the process exit code, -1 when starting or waiting threw, or -2 when
/// Run killed the process. Ok is therefore true only for a zero exit.
/// </summary>
public sealed class ProcResult
{
    public int Code;
    /// <summary>
    /// Non-empty lines from both streams, in arrival order, each ending in a newline. When an
    /// exception occurred, this also holds the exception message.
    /// </summary>
    public string Output = "";
    public bool Ok => Code == 0;
}

/// <summary>
/// تشغيل البرامج الخارجية (adb و emulator و scrcpy).
/// لا يُستخدم cmd.exe، ولا تظهر أي نافذة سوداء.
///
/// يُقرأ الخرج والأخطاء أثناء تشغيل البرنامج لا بعد انتهائه: لو انتظرنا الانتهاء ثم قرأنا
/// لامتلأ أنبوب الخرج عند الأوامر كثيفة الخرج فيتعطل البرنامج المُشغَّل حتى تقتله المهلة.
/// </summary>
public static class Proc
{
    // قواعد سطر أوامر ويندوز (CommandLineToArgvW): الشرطات المائلة العكسية
    // لا تُضاعف إلا إذا سبقت علامة اقتباس مباشرةً.
    public static string Q(string? a)
    {
        // A null argument becomes an empty quoted pair, so it still takes up one argument slot.
        if (a == null) return "\"\"";
        // Text without spaces, tabs or quotes passes through unchanged, backslashes included
        // (C:\a\b stays as is). An empty string falls through and is emitted as "".
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;

        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (var ch in a)
        {
            // Backslashes are only counted here, because how many to write depends on what follows
            // them.
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"')
            {
                // Before a quote, each pending backslash is doubled and one more is added to
                // escape the quote. So a"b becomes "a\"b", and a\"b becomes "a\\\"b".
                sb.Append('\\', slashes * 2 + 1).Append('"');
                slashes = 0;
                continue;
            }
            // Backslashes followed by an ordinary character are literal, so they are written once
            // each.
            sb.Append('\\', slashes).Append(ch);
            slashes = 0;
        }
        // The closing quote follows any trailing backslashes, so they are doubled. C:\My Dir\
        // becomes "C:\My Dir\\", which the parser reads back as C:\My Dir\.
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Quotes each argument with Q and joins them with single spaces. Args("push", "a b", "") gives
    /// push "a b" "".
    /// </summary>
    public static string Args(params string[] a)
    {
        var p = new List<string>();
        foreach (var x in a) p.Add(Q(x));
        return string.Join(" ", p);
    }

    /// <param name="onChunk">يُستدعى لكل سطر قادم أثناء انتقال الخرج (واجهة تقدم مباشرة).</param>
    /// <param name="ct">إلغاء التنفيذ.</param>
    /// <param name="env">متغيرات بيئة إضافية.</param>
    /// <param name="timeoutMs">مهلة بالميلي ثانية؛ 0 بلا مهلة.</param>
    public static Task<ProcResult> Run(string exe, string args,
        Action<string>? onChunk = null, CancellationToken ct = default,
        IDictionary<string, string>? env = null, int timeoutMs = 0)
    {
        // All of the blocking work, including the waits and the polling loop, runs on a pool
        // thread, so the awaiting caller is never blocked.
        return Task.Run(() =>
        {
            var r = new ProcResult();
            var sb = new StringBuilder();
            object sync = new();
            // UseShellExecute must be false for stream redirection to work. Both streams are
            // decoded as UTF-8, whatever the console code page is.
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Extra variables are set on top of the inherited environment, and they replace any
            // inherited variable with the same name.
            if (env != null)
                foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            try
            {
                using var p = new Process { StartInfo = psi };
                p.Start();
                // Reads in 512-character chunks and splits lines on either CR or LF. Empty lines
                // are dropped, so a CRLF pair yields one line and blank lines never reach onChunk
                // or Output.
                Action<StreamReader> pump = rd =>
                {
                    var line = new StringBuilder();
                    var buf = new char[512];
                    int n;
                    while ((n = rd.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            char c = buf[i];
                            if (c == '\r' || c == '\n')
                            {
                                if (line.Length > 0)
                                {
                                    var s = line.ToString();
                                    line.Clear();
                                    // The lock is needed because both pump tasks append to the
                                    // same buffer at the same time. Lines from stdout and stderr
                                    // therefore interleave in the order they arrive.
                                    lock (sync) sb.AppendLine(s);
                                    // onChunk runs on a pump task rather than on the caller's
                                    // thread, and its exceptions are swallowed so a failing
                                    // callback does not stop the stream from being drained.
                                    try { onChunk?.Invoke(s); } catch { }
                                }
                            }
                            else line.Append(c);
                        }
                    }
                    // Flushes a final line that ended at end-of-stream without a newline.
                    if (line.Length > 0)
                    {
                        var s = line.ToString();
                        lock (sync) sb.AppendLine(s);
                        try { onChunk?.Invoke(s); } catch { }
                    }
                };
                // Each stream gets its own reader task, so a full stderr pipe cannot stall a
                // program that is still writing to stdout.
                var t1 = Task.Run(() => pump(p.StandardOutput));
                var t2 = Task.Run(() => pump(p.StandardError));
                var sw = Stopwatch.StartNew();
                // Polls every 100 ms so cancellation and the timeout are checked while waiting.
                // With timeoutMs 5000, the kill happens at the first poll after 5000 ms, up to
                // about 100 ms late.
                while (!p.WaitForExit(100))
                {
                    if (ct.IsCancellationRequested || (timeoutMs > 0 && sw.ElapsedMilliseconds > timeoutMs))
                    {
                        // Kill can throw when the process has already exited between polls, and
                        // that is ignored. The code is still set to -2.
                        try { p.Kill(); } catch { }
                        r.Code = -2;
                        break;
                    }
                }
                // Gives the readers up to 3 s to drain what is left in the pipes. If they take
                // longer, Output may be missing trailing lines.
                Task.WaitAll(new[] { t1, t2 }, 3000);
                // Keeps -2 for a killed process instead of the exit code the kill produced.
                if (r.Code != -2) r.Code = p.ExitCode;
            }
            catch (Exception ex)
            {
                // Reached when, for example, the executable cannot be started. The exception
                // message then becomes part of Output.
                r.Code = -1;
                sb.AppendLine(ex.Message);
            }
            lock (sync) r.Output = sb.ToString();
            return r;
        });
    }
}
