/*
 * Runs real programs through Proc to check argument quoting and result codes. Proc.Args must pass
 * each string through intact. A program that cannot start gives code -1 with a message, and a
 * timeout or cancellation gives -2. Otherwise the exit code is returned, with stdout and stderr
 * together in Output.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using SyreDor.Core;
using Xunit;

namespace SyreDor.Tests;

public class ProcTests
{
    [Fact]
    public async System.Threading.Tasks.Task ArgumentsReachTheProgramUnchanged()
    {
        // Spaces, a trailing backslash, quotes, and backslashes before a quote are the hard cases
        // for Windows command-line quoting; null is expected back as an empty argument.
        var args = new[] { "plain", "with space", @"C:\dir\", "say \"hi\"", @"a\\""b", "", null };
        var r = await Proc.Run("python3", Proc.Args(new[] { "-c", "import json, sys; print(json.dumps(sys.argv[1:]))" }.Concat(args).ToArray()));
        Assert.True(r.Ok, r.Output);
        Assert.Equal(args.Select(a => a ?? ""), JsonSerializer.Deserialize<string[]>(r.Output));
    }

    [Fact]
    public async System.Threading.Tasks.Task AMissingProgramIsMinusOneAndAKilledOneMinusTwo()
    {
        var missing = await Proc.Run("/no/such/program", "");
        Assert.Equal(-1, missing.Code);
        Assert.NotEqual("", missing.Output);

        var timedOut = await Proc.Run("sleep", "5", timeoutMs: 300);
        Assert.Equal(-2, timedOut.Code);
        var cancelled = await Proc.Run("sleep", "5", ct: new CancellationTokenSource(300).Token);
        Assert.Equal(-2, cancelled.Code);

        var failed = await Proc.Run("sh", Proc.Args("-c", "echo out; echo err >&2; exit 3"));
        Assert.Equal(3, failed.Code);
        Assert.Contains("out", failed.Output);
        Assert.Contains("err", failed.Output);
    }
}
