using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware.Native;

/// <summary>
/// Windows Performance Counters (PDH) queries. Wraps one or more counter
/// paths, collects raw values and computes formatted values.
/// Windows counter paths are localized; English counter access relies on
/// the English counter names which are stable (e.g. "\Processor(_Total)\%
/// Processor Time").
/// </summary>
public sealed class PdhQuery : IDisposable
{
    /// <summary>
    /// One instance's formatted value, for example "_Total" or a core number.
    /// </summary>
    public sealed class Value
    {
        public double Double;
        public string Instance = "";
    }

    private IntPtr _query = IntPtr.Zero;
    private readonly List<IntPtr> _counters = new();
    private readonly string[] _counterPaths;
    private bool _primed;
    private const int PDH_FMT_DOUBLE = 0x00000200;
    private const int PDH_MORE_DATA = unchecked((int)0x800007D2);
    private const int PDH_INVALID_DATA = unchecked((int)0xC0000BC6);
    private const int PDH_CALC_NEGATIVE_DENOMINATOR = unchecked((int)0x800007D6);
    private const int PDH_CSTATUS_VALID_DATA = 0;
    private const int PDH_CSTATUS_NEW_DATA = 1;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQueryW(string? source, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArrayDouble(
        IntPtr counter, uint format, ref int bufferSize, out int itemCount, byte[]? buffer);

    [DllImport("pdh.dll")]
    private static extern int PdhCloseQuery(IntPtr query);

    /// <summary>
    /// Each path takes the slot at its own argument index in _counters. A path that cannot be added
    /// keeps IntPtr.Zero there, so later indices do not shift. Throws only if the query itself
    /// cannot be opened.
    /// </summary>
    public PdhQuery(params string[] englishCounterPaths)
    {
        _counterPaths = englishCounterPaths;
        var ret = PdhOpenQueryW(null, IntPtr.Zero, out _query);
        if (ret != 0) throw new InvalidOperationException($"PdhOpenQuery failed: 0x{ret:X}");

        foreach (var path in englishCounterPaths)
        {
            ret = PdhAddEnglishCounterW(_query, path, IntPtr.Zero, out var counter);
            if (ret != 0)
            {
                AppLog.Debug($"pdh counter unavailable: {path} (0x{ret:X})");
                _counters.Add(IntPtr.Zero);
            }
            else
            {
                _counters.Add(counter);
            }
        }
    }

    public void Collect()
    {
        if (_query == IntPtr.Zero) return;
        // The return status is ignored. Rate counters such as % Processor Time need two samples.
        // After only one sample, their items carry a non-valid status and are skipped below.
        PdhCollectQueryData(_query);
        _primed = true;
    }

    public bool Primed => _primed;

    public List<Value> ReadFormatted(int counterIndex)
    {
        var list = new List<Value>();
        if (_query == IntPtr.Zero || !_primed) return list;
        if (counterIndex >= _counters.Count || _counters[counterIndex] == IntPtr.Zero) return list;

        var bufSize = 0;
        // The first call passes no buffer to ask for the size. Any status other than PDH_MORE_DATA
        // yields an empty list.
        var ret = PdhGetFormattedCounterArrayDouble(_counters[counterIndex], PDH_FMT_DOUBLE,
            ref bufSize, out var itemCount, null);
        if (ret != PDH_MORE_DATA || bufSize <= 0) return list;

        // Pinned: the instance name pointers point into this buffer.
        var buffer = GC.AllocateArray<byte>(bufSize, pinned: true);
        ret = PdhGetFormattedCounterArrayDouble(_counters[counterIndex], PDH_FMT_DOUBLE,
            ref bufSize, out itemCount, buffer);
        if (ret != 0) return list;

        // PDH_FMT_COUNTERVALUE_ITEM_W layout: UTF-16 string pointer, then the
        // PDH_FMT_COUNTERVALUE (CStatus DWORD, padding, double value), which is 8-byte
        // aligned — 24 bytes total on x64 and x86 alike.
        var itemSize = 24;
        for (var i = 0; i < itemCount; i++)
        {
            // Each item is 24 bytes: name pointer at 0, CStatus at 8, value at 16. For example,
            // item 2 starts at byte 48.
            var offset = i * itemSize;
            var namePtr = Marshal.ReadIntPtr(buffer, offset);
            if (namePtr == IntPtr.Zero) continue;
            var name = Marshal.PtrToStringUni(namePtr) ?? "";
            var cstatus = BitConverter.ToInt32(buffer, offset + 8);
            // Instances whose status is neither valid nor new are dropped, not reported as zero.
            if (cstatus != PDH_CSTATUS_VALID_DATA && cstatus != PDH_CSTATUS_NEW_DATA) continue;
            var val = BitConverter.ToDouble(buffer, offset + 16);
            if (double.IsNaN(val) || double.IsInfinity(val)) continue;
            list.Add(new Value { Instance = name, Double = val });
        }
        return list;
    }

    /// <summary>
    /// Closing the query also releases its counters. A second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_query != IntPtr.Zero)
        {
            PdhCloseQuery(_query);
            _query = IntPtr.Zero;
        }
    }
}
