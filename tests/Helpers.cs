using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// Settings.DataDir and the stand-ins' folder of devices are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreDor.Tests;

/// <summary>Gives each test its own temporary folders and removes them afterwards.</summary>
public abstract class TempTest : IDisposable
{
    /// <summary>The stand-in SDK folder in stubs/, laid out like Google's.</summary>
    public static readonly string Sdk = FindSdk();

    private readonly List<string> dirs = new();

    private static string FindSdk()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "sdk"))) return Path.Combine(d.FullName, "stubs", "sdk");
        throw new DirectoryNotFoundException("stubs/sdk");
    }

    protected string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "syredor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        dirs.Add(d);
        return d;
    }

    public virtual void Dispose()
    {
        foreach (var d in dirs) try { Directory.Delete(d, true); } catch (IOException) { }
    }
}
