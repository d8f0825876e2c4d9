using System;
using System.Runtime.InteropServices;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware.Native;

/// <summary>
/// Physical memory totals straight from the OS (GlobalMemoryStatusEx), for when the hardware
/// library reports no memory node.
/// </summary>
public static class NativeMemory
{
    /// <summary>
    /// Load is the used share of physical memory in percent, rounded to 0.1.
    /// </summary>
    public readonly record struct Reading(double Load, ulong TotalBytes, ulong AvailableBytes);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length; // must be set to the struct size before the call
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>
    /// Returns null off Windows, when the call fails or when the total reads as zero.
    /// </summary>
    public static Reading? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var st = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref st) || st.TotalPhys == 0) return null;
            // The load is computed from the byte counts rather than taken from MemoryLoad, which is
            // a whole percent. Example: 16 GB total, 4 GB available gives 75.0.
            var avail = Math.Min(st.AvailPhys, st.TotalPhys);
            var load = Math.Round((st.TotalPhys - avail) * 100.0 / st.TotalPhys, 1);
            return new Reading(load, st.TotalPhys, avail);
        }
        catch (Exception ex)
        {
            AppLog.Debug("GlobalMemoryStatusEx unavailable: " + ex.Message);
            return null;
        }
    }
}
