/*
 * Probes the Windows host for memory, hypervisor presence, processor name and free disk space.
 * Each probe is an independent static method with no shared state or required call order. Each one
 * swallows exceptions and returns a fallback value (zeros, null, an empty string or -1), which
 * callers must read as unknown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SyreDor.Core;

/// <summary>What the Windows host offers: memory, hypervisor, processor and disk space.</summary>
public static class Host
{
    public sealed class Mem
    {
        public long FreeMB, TotalMB, CommitFreeMB, CommitLimitMB;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    /// <summary>Physical memory and the commit limit in MB; 0 where unknown.</summary>
    public static Mem Memory()
    {
        var r = new Mem();
        try
        {
            // GlobalMemoryStatusEx needs dwLength set to the struct's size before the call.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            // On failure the all-zero Mem is returned.
            if (!GlobalMemoryStatusEx(ref m)) return r;
            const ulong MB = 1024 * 1024;
            r.FreeMB = (long)(m.ullAvailPhys / MB); r.TotalMB = (long)(m.ullTotalPhys / MB);
            // The page-file fields hold the system commit limit and remaining commit, not the page
            // file alone.
            r.CommitFreeMB = (long)(m.ullAvailPageFile / MB); r.CommitLimitMB = (long)(m.ullTotalPageFile / MB);
        }
        catch { }
        return r;
    }

    /// <summary>Win32_ComputerSystem.HypervisorPresent; null where it can't be read.</summary>
    public static bool? HypervisorPresent()
    {
        try
        {
            using var q = new System.Management.ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem");
            // Only the first result is read; an empty result set falls through to null.
            foreach (var o in q.Get()) return (bool)o["HypervisorPresent"];
        }
        catch { }
        return null;
    }

    public static string CpuName()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (k?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Free MB on the drive that holds path (which may not exist yet); -1 where unknown.</summary>
    public static long DriveFreeMB(string path)
    {
        // GetPathRoot turns "C:\a\b" into "C:\", so the path itself need not exist.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace / (1024 * 1024); }
        catch { return -1; }
    }
}
