/*
 * Reads per-GPU name, temperature, core and memory clocks, memory usage and fan speed from the
 * NVIDIA driver library, resolving every entry point at run time. EnsureInit runs once, on the
 * first access to Available: it loads the library, looks up function addresses through the
 * exported query function and calls the init entry, and only a zero status sets _ok. ReadGpus
 * enumerates physical GPU handles and passes each to small readers that share the cached function
 * pointers. Each reader allocates its own buffer, catches its own errors and returns null or an
 * empty name, so one failed value never drops a GPU.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware.Native;

/// <summary>
/// Optional NVIDIA driver access via NVAPI (nvapi64.dll, present with the
/// NVIDIA driver). Reports core/memory clock, memory usage, thermal
/// sensor and fan tach. 0 dependency: every call
/// is runtime-loaded and failure-tolerant; absent driver = no data.
/// </summary>
public static class NvApi
{
    /// <summary>
    /// Any field whose reader failed or got an out-of-range value stays null, so consumers must
    /// read null as "not available" rather than as zero.
    /// </summary>
    public sealed class GpuInfo
    {
        public string Name = "";
        public double? Temperature; // C
        public double? CoreClockMhz;
        public double? MemoryClockMhz;
        public double? MemoryUsedGb;
        public double? MemoryTotalGb;
        public double? FanRpm;
    }

    /// <summary>
    /// Resolving the library by hand means a machine without it only yields a zero handle that
    /// EnsureInit checks, instead of a load exception on every call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr LoadLibraryA(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    /// <summary>
    /// Each delegate returns the native status code; every caller treats any nonzero status as
    /// failure and falls back to null or an empty result.
    /// </summary>
    private delegate IntPtr QueryInterfaceFn(uint id);
    private delegate int GenericFn(IntPtr gpu);
    private delegate int EnumGpusFn([In, Out] IntPtr[] handles, out int count);
    private delegate int GetNameFn(IntPtr gpu, [Out] byte[] name, int len);
    private delegate int TachFn(IntPtr gpu, out uint rpm);
    private delegate int ThermalFn(IntPtr gpu, int sensorIndex, IntPtr settings);
    private delegate int ClocksFn(IntPtr gpu, IntPtr clocks);

    [StructLayout(LayoutKind.Sequential)]
    private struct NvClocks
    {
        public uint Version; // struct size | (version << 16)
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x40)]
        public uint[] Clock; // kHz per domain; graphics=0, memory=4
        /// <summary>
        /// Marshal.SizeOf gives 4 + 64×4 = 260 bytes, so Version becomes 260 | 65536 = 0x10104,
        /// which the driver reads to learn the layout it was given.
        /// </summary>
        public static NvClocks Create() => new() { Version = (uint)(Marshal.SizeOf<NvClocks>() | (1 << 16)), Clock = new uint[0x40] };
    }

    // NVAPI thermal settings: version = size|(ver<<16), count, then
    // up to 3 sensors (controller, deflt.min, deflt.max, current, target).
    [StructLayout(LayoutKind.Sequential)]
    private struct NvThermalSettings
    {
        public uint Version;
        public uint Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public Sensor[] Sensors;

        public struct Sensor
        {
            public uint Controller, DefaultMin, DefaultMax, CurrentTemp, Target;
        }
    }

    /// <summary>
    /// Set by EnsureInit and then only read, so every later call reuses the same resolved
    /// addresses.
    /// </summary>
    private static bool _initTried, _ok;
    private static IntPtr _dll;
    private static QueryInterfaceFn? _queryInterface;
    private static IntPtr _initFn, _uninitFn, _enumPhysFn, _nameFn, _thermalFn,
        _clocksFn, _memInfoFn, _tachFn;

    public static bool Available
    {
        get { EnsureInit(); return _ok; }
    }

    private static void EnsureInit()
    {
        if (_initTried) return;
        // Set before any work so that a missing library, a missing export, a failed init or an
        // exception is never retried; Available then stays false for the process lifetime.
        _initTried = true;
        try
        {
            _dll = LoadLibraryA("nvapi64.dll");
            if (_dll == IntPtr.Zero)
            {
                AppLog.Debug("nvapi64.dll not present");
                return;
            }
            var qiAddr = GetProcAddress(_dll, "nvapi_QueryInterface");
            if (qiAddr == IntPtr.Zero) return;
            _queryInterface = GetDelegate<QueryInterfaceFn>(qiAddr);
            // Any lookup may yield zero, but only the init and enumeration entries are required
            // below; each reader checks its own pointer and returns null when it is zero.
            _initFn = Q(0x0150E828u);
            _uninitFn = Q(0xD22BDD7Eu);
            _enumPhysFn = Q(0xE5AC921Fu);
            _nameFn = Q(0xCEEE8E9Fu);
            _thermalFn = Q(0xE3640A56u);
            _clocksFn = Q(0x1BD69F49u);
            _memInfoFn = Q(0x07F9B368u);
            _tachFn = Q(0x1BE08F16u);
            if (_initFn == IntPtr.Zero || _enumPhysFn == IntPtr.Zero) return;
            var init = GetDelegate<GenericFn>(_initFn);
            var ret = init(IntPtr.Zero);
            // A nonzero status leaves _ok false, so ReadGpus returns an empty list from then on.
            if (ret != 0) { AppLog.Debug($"nvapi init failed 0x{ret:X}"); return; }
            _ok = true;
            AppLog.Info("NVAPI initialized (direct NVIDIA driver access)");
        }
        catch (Exception ex) { AppLog.Debug("nvapi unavailable: " + ex.Message); }
    }

    /// <summary>
    /// Callers check their pointer before calling, so the throw only guards against a zero address
    /// slipping through and is caught by the caller's catch.
    /// </summary>
    private static T GetDelegate<T>(IntPtr ptr) where T : class
    {
        if (ptr == IntPtr.Zero) throw new InvalidOperationException();
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    /// <summary>
    /// Any exception from the lookup becomes a zero address, which callers treat as "feature not
    /// present".
    /// </summary>
    private static IntPtr Q(uint id)
    {
        try
        {
            return _queryInterface!(id);
        }
        catch { return IntPtr.Zero; }
    }

    public static List<GpuInfo> ReadGpus()
    {
        var list = new List<GpuInfo>();
        if (!Available) return list;
        try
        {
            // The enumeration fills up to 64 slots and reports how many are valid in count; only
            // the first count handles are used.
            var handles = new IntPtr[64];
            var enumGpus = GetDelegate<EnumGpusFn>(_enumPhysFn);
            var ret = enumGpus(handles, out var count);
            if (ret != 0 || count == 0) return list;

            for (var i = 0; i < count; i++)
            {
                var gpu = handles[i];
                var info = new GpuInfo { Name = GetName(gpu) };

                // Each reader catches its own errors and returns null, so a GPU whose clocks fail
                // still appears with its temperature and name.
                info.Temperature = ReadTemp(gpu);
                var clk = ReadClocks(gpu);
                info.CoreClockMhz = clk?.Item1;
                info.MemoryClockMhz = clk?.Item2;
                info.MemoryUsedGb = ReadMemoryUsed(gpu);

                info.FanRpm = ReadTach(gpu);

                list.Add(info);
            }
        }
        catch (Exception ex) { AppLog.Debug("nvapi read failed: " + ex.Message); }
        // If an exception occurs partway through the loop, the GPUs already added are still
        // returned.
        return list;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NvMemoryInfo
    {
        public uint Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public uint[] Values;
        public static NvMemoryInfo Create() => new() { Version = (uint)(Marshal.SizeOf<NvMemoryInfo>() | (1 << 16)), Values = new uint[64] };
    }

    private static double? ReadMemoryUsed(IntPtr gpu)
    {
        try
        {
            if (_memInfoFn == IntPtr.Zero) return null;
            var info = NvMemoryInfo.Create();
            // The driver writes into unmanaged memory, so the struct is copied in first to pass
            // its Version, copied back after the call, and freed in finally on every path,
            // including the early return.
            var buf = Marshal.AllocHGlobal(Marshal.SizeOf<NvMemoryInfo>());
            try
            {
                Marshal.StructureToPtr(info, buf, false);
                var fn = GetDelegate<ClocksFn>(_memInfoFn);
                if (fn(gpu, buf) != 0) return null;
                var mi = Marshal.PtrToStructure<NvMemoryInfo>(buf);
                // For example, an element value of 8388608 gives 8388608 / 1048576 = 8.0; zero is
                // reported as null rather than as 0 GB.
                var usedGb = mi.Values[4] / 1048576.0;
                return usedGb > 0 ? usedGb : null;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return null; }
    }

    private static double? ReadTach(IntPtr gpu)
    {
        try
        {
            if (_tachFn == IntPtr.Zero) return null;
            var fn = GetDelegate<TachFn>(_tachFn);
            // Only a success status with a reading other than 0 and other than the all-ones value
            // is accepted; anything else falls through to null.
            if (fn(gpu, out var rpm) == 0 && rpm > 0 && rpm != 0xFFFFFFFFu)
                return rpm;
        }
        catch { }
        return null;
    }

    private static string GetName(IntPtr gpu)
    {
        try
        {
            if (_nameFn == IntPtr.Zero) return "";
            var fn = GetDelegate<GetNameFn>(_nameFn);
            var buf = new byte[256];
            if (fn(gpu, buf, buf.Length) == 0)
            {
                // The name ends at the first zero byte; if there is none (-1) or the buffer starts
                // with zero, the method returns "".
                var len = Array.IndexOf(buf, (byte)0);
                if (len > 0) return System.Text.Encoding.ASCII.GetString(buf, 0, len);
            }
        }
        catch { }
        return "";
    }

    private static double? ReadTemp(IntPtr gpu)
    {
        try
        {
            if (_thermalFn == IntPtr.Zero) return null;
            // The struct is 4 + 4 + 3×20 = 68 bytes, so Version is 68 | 65536 = 0x10044, and the
            // three-element array matches the marshalled SizeConst.
            var ts = new NvThermalSettings
            {
                Version = (uint)(Marshal.SizeOf<NvThermalSettings>() | (1 << 16)),
                Sensors = new NvThermalSettings.Sensor[3],
            };
            var buf = Marshal.AllocHGlobal(Marshal.SizeOf<NvThermalSettings>());
            try
            {
                Marshal.StructureToPtr(ts, buf, false);
                var fn = GetDelegate<ThermalFn>(_thermalFn);
                if (fn(gpu, 0 /* SENSOR_INDEX core */, buf) != 0) return null;
                var result = Marshal.PtrToStructure<NvThermalSettings>(buf);
                // Only the first sensor slot is used; a Count of zero returns null.
                if (result.Count > 0) return result.Sensors[0].CurrentTemp;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The whole tuple is null when the call fails; otherwise core and memory are null
    /// independently when their domain reads zero.
    /// </summary>
    private static (double? core, double? mem)? ReadClocks(IntPtr gpu)
    {
        try
        {
            if (_clocksFn == IntPtr.Zero) return null;
            var clocks = NvClocks.Create();
            var buf = Marshal.AllocHGlobal(Marshal.SizeOf<NvClocks>());
            try
            {
                Marshal.StructureToPtr(clocks, buf, false);
                var fn = GetDelegate<ClocksFn>(_clocksFn);
                if (fn(gpu, buf) != 0) return null;
                var result = Marshal.PtrToStructure<NvClocks>(buf);
                // Values arrive in kHz, so 1500000 becomes 1500.0 MHz.
                double? core = result.Clock[0] > 0 ? result.Clock[0] / 1000.0 : null;
                double? mem = result.Clock[4] > 0 ? result.Clock[4] / 1000.0 : null;
                return (core, mem);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return null; }
    }
}
