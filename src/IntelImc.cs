/*
 * Reads five register slots per memory channel, plus one frequency slot, through a kernel device
 * and decodes them into DRAM timings, a gear and a data rate. TrySnapshot drives the flow. It
 * checks the provider and CPU family and gets a single memory type from the SMBIOS table. It then
 * decodes channels 0 to 3 with DecodeChannel and calls DecodeSpeed only when every valid channel
 * reports the same gear. Named controls read from the passed library object add three secondary
 * timings to each channel whose primary timings all match them, and the device handle is cached in
 * a static field shared by every Read until CloseDevice disposes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

/*
 * Read-only timing decoder for Intel Core 12th/13th Gen memory controllers.
 *
 * It reads memory controller register slots through the Intel XTU kernel device and refuses every
 * slot outside Allowed below. This file never writes to the memory controller.
 *
 * An unsupported or implausible memory type or register value returns no timings rather than
 * wrong names.
 */
internal static class IntelImc
{
    /// <summary>
    /// Each array is indexed by channel 0 to 3, and entry i of all five arrays together forms one
    /// channel's register set.
    /// </summary>
    internal static readonly uint[] PreLower = { 0x15, 0x17, 0x19, 0x1b };
    internal static readonly uint[] PreUpper = { 0x16, 0x18, 0x1a, 0x1c };
    internal static readonly uint[] Odt = { 0x1d, 0x1e, 0x1f, 0x20 };
    internal static readonly uint[] Scheduler = { 0x21, 0x22, 0x23, 0x24 };
    internal static readonly uint[] Refresh = { 0x25, 0x26, 0x27, 0x28 };
    internal const uint DdrHighMemFreq = 0x01;
    /// <summary>
    /// Holds the frequency slot plus the 20 channel slots 0x15 to 0x28; Read checks this list
    /// before anything else.
    /// </summary>
    private static readonly uint[] Allowed = new uint[] { DdrHighMemFreq, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1a,
        0x1b, 0x1c, 0x1d, 0x1e, 0x1f, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28 };
    private const uint ReadFunction = 0x914;
    /// <summary>
    /// When set, Read returns this function's result for an allowed slot and never opens the
    /// device.
    /// </summary>
    internal static Func<uint, uint> Reader;
    /// <summary>
    /// When set, SmbiosMemoryType returns its result instead of parsing the registry table.
    /// </summary>
    internal static Func<string> MemoryTypeSource;
    /// <summary>
    /// Stays open between reads; OpenDevice reopens it when it is null, invalid or closed.
    /// </summary>
    private static SafeFileHandle device;
    /// <summary>
    /// Packs fields the way the Windows CTL_CODE macro does: device type in the high word, access
    /// bits at 14, function at 2 and method 0, giving 0x89FFE450.
    /// </summary>
    private static uint DeviceControlCode { get { return (0x89FFu << 16) | (3u << 14) | (ReadFunction << 2); } }

    /// <summary>
    /// Pack = 1 keeps the 8-byte LUID at offset 4, right after Count; default packing would pad it
    /// to offset 8 and misplace it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TokenPrivilege { public int Count; public long Luid; public int Attributes; }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code,
        byte[] input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege state,
        int length, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    private static void OpenDevice()
    {
        // A usable cached handle is reused, so the privilege step and CreateFile run only on first
        // use or after a failed or closed handle.
        if (device != null && !device.IsInvalid && !device.IsClosed) return;
        IntPtr token;
        if (OpenProcessToken(GetCurrentProcess(), 0x28, out token))
        {
            // The finally block closes the token whether or not lookup and adjustment succeed.
            try
            {
                var privilege = new TokenPrivilege { Count = 1, Attributes = 2 };
                // The adjustment result is not checked, so CreateFile is still attempted and its
                // own failure is what surfaces.
                if (LookupPrivilegeValue(null, "SeSystemEnvironmentPrivilege", out privilege.Luid))
                    AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally { CloseHandle(token); }
        }
        device = CreateFile(@"\\.\IOCBIOS2", 0xC0000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        // The invalid handle stays in device, so the next call retries the open, and the exception
        // carries the Win32 error code.
        if (device.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The Intel XTU kernel device could not be opened.");
    }

    internal static void CloseDevice()
    {
        // Nulling the field makes the next Read open a fresh handle.
        if (device != null) { device.Dispose(); device = null; }
    }

    private static uint Read(uint slot)
    {
        if (!Allowed.Contains(slot)) throw new InvalidOperationException("Register slot is not on the read-only list.");
        if (Reader != null) return Reader(slot);
        OpenDevice();
        // The 8-byte request holds the slot in bytes 0-3 and the value 32 in bytes 4-7, both in
        // machine byte order.
        var input = new byte[8]; BitConverter.GetBytes(slot).CopyTo(input, 0); BitConverter.GetBytes(32u).CopyTo(input, 4);
        var output = new byte[32]; uint returned;
        if (!DeviceIoControl(device, DeviceControlCode, input, 8, output, 32, out returned, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The Intel memory controller read failed.");
        // Only the first four bytes of the 32-byte reply are used, and the returned byte count is
        // not checked.
        return BitConverter.ToUInt32(output, 0);
    }

    /// <summary>
    /// BroadcastControls keeps a control only if its reported name equals the name listed for its
    /// ID.
    /// </summary>
    private static readonly Dictionary<uint, string> BroadcastNames = new Dictionary<uint, string>
    {
        {192,"tREFI"},{193,"tRFC"},{195,"tRP"},{196,"tRAS"},{197,"tFAW"},{198,"tRRD_sg"},{199,"tRRD_dg"},
        {6002,"tCL"},{6003,"tRCD"}
    };

    private static bool InRange(uint value, uint min, uint max) { return value >= min && value <= max; }

    internal static Dictionary<string, decimal> DecodeChannel(uint preLower, uint preUpper, uint odt,
        uint scheduler, uint refresh, out uint gear)
    {
        gear = 0;
        // An all-zero or all-ones read rejects the whole channel.
        foreach (var value in new[] { preLower, preUpper, odt, scheduler, refresh })
            if (value == 0 || value == uint.MaxValue) return null;
        // For example, odt = 0x00280000 gives tCL = (0x280000 >> 16) & 0x7f = 40, and low refresh
        // bits 0x3BD0 give tREFI = 15312.
        uint tRp = preLower & 0xff, tRcd = (preUpper >> 19) & 0xff, tRas = (preUpper >> 10) & 0x1ff;
        uint tCl = (odt >> 16) & 0x7f, tRfc = (refresh >> 18) & 0x1fff, tRefi = refresh & 0x1ffff;
        // Bits 3-4 hold the command rate minus one: raw 1 gives 2, and raw 3 gives 4, which the
        // check below rejects.
        uint command = ((scheduler >> 3) & 0x03) + 1;
        // Any field outside its inclusive range, or tRAS below tRCD, rejects the channel and
        // leaves gear at 0.
        if (!InRange(tCl,5,127)||!InRange(tRcd,4,255)||!InRange(tRp,4,255)||!InRange(tRas,10,511)||tRas<tRcd||
            !InRange(tRfc,16,8191)||!InRange(tRefi,100,131071)||command>3) return null;
        // Bit 31 takes priority over bit 15, so a value with both bits set reports gear 2; with
        // neither set the gear is 1.
        gear = (scheduler & 0x80000000u) != 0 ? 2u : (scheduler & 0x00008000u) != 0 ? 4u : 1u;
        return new Dictionary<string, decimal>{{"tCL",tCl},{"tRCD",tRcd},{"tRP",tRp},{"tRAS",tRas},
            {"tREFI",tRefi},{"tRFC",tRfc},{"Command rate",command},{"Gear",gear}};
    }

    internal static decimal? DecodeSpeed(uint ddrHigh, uint gear)
    {
        // Gear 0 comes from a rejected channel and would make the speed zero.
        if (ddrHigh == 0 || ddrHigh == uint.MaxValue || gear == 0) return null;
        // Bits 2-9 give a multiplier, and bit 10 picks a step of 100 instead of 400/3. With gear
        // 2, ddrHigh = 0x40 gives 16 × 2 × 400 / 3 = 4266.67, rounded to 4267; ddrHigh = 0x440
        // gives 16 × 2 × 100 = 3200.
        decimal quarter = (ddrHigh & 0x3fc) >> 2, speed = Math.Round((ddrHigh & 0x400) != 0
            ? quarter * gear * 100m : quarter * gear * 400m / 3m, 0);
        // Results outside 800 to 12800 are treated as misreads.
        return speed >= 800 && speed <= 12800 ? speed : (decimal?)null;
    }

    internal static string SmbiosMemoryType()
    {
        if (MemoryTypeSource != null) return MemoryTypeSource();
        try
        {
            var data = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\mssmbios\Data",
                "SMBiosData", null) as byte[];
            if (data == null || data.Length < 16) return null;
            // Bytes 4-7 of the 8-byte header give the table length, and end is clamped to the
            // bytes actually present.
            int length = (int)BitConverter.ToUInt32(data, 4), offset = 8, end = Math.Min(data.Length, 8 + length);
            var types = new HashSet<byte>();
            while (offset + 4 <= end)
            {
                byte type = data[offset], structLength = data[offset + 1];
                // A record shorter than 4 bytes or running past the end stops parsing and keeps
                // the types found so far.
                if (structLength < 4 || offset + structLength > end) break;
                // Type 17 is the SMBIOS memory device record: a nonzero size word at offset 12
                // marks a populated module, and byte 18 holds its memory type.
                if (type == 17 && structLength >= 19 && BitConverter.ToUInt16(data, offset + 12) != 0)
                    types.Add(data[offset + 18]);
                // Each record's string set ends in two zero bytes. The scan finds that pair, which
                // sits right after the formatted area when a record has no strings.
                int text = offset + structLength;
                while (text + 1 < end && (data[text] != 0 || data[text + 1] != 0)) text++;
                offset = text + 2;
                // Type 127 is the end-of-table record.
                if (type == 127) break;
            }
            // Only one distinct type across all populated modules is accepted; mixed, unrecognised
            // or absent types give null.
            return types.Count == 1 ? types.First() == 0x1a ? "DDR4" : types.First() == 0x22 ? "DDR5" : null : null;
        }
        catch { return null; }
    }

    private static bool WholeIn(object value, decimal min, decimal max, out decimal result)
    {
        result = 0;
        try { result = Convert.ToDecimal(value, CultureInfo.InvariantCulture); } catch { return false; }
        // Fractional or out-of-range values fail as well; for example, 15.5 and 0 both return
        // false for a minimum of 1.
        return result == Math.Truncate(result) && result >= min && result <= max;
    }

    private static Dictionary<uint, decimal> BroadcastControls(object lib)
    {
        var controls = new Dictionary<uint, decimal>();
        try
        {
            // Members are reached through dynamic binding and reflection, so a missing member, or
            // a number of matching interfaces other than one, throws and is caught below.
            object tuningLib = ((dynamic)lib).TuningLib;
            var controlInterface = tuningLib.GetType().GetInterfaces()
                .Single(x => x.Name == "ITuningLibrary");
            foreach (dynamic control in (System.Collections.IEnumerable)controlInterface
                .GetMethod("GetAvailableControls").Invoke(tuningLib, null))
            {
                uint id = (uint)control.Id; string name; decimal value = 0;
                if (BroadcastNames.TryGetValue(id, out name) && (string)control.Name == name &&
                    WholeIn(control.ActiveValue, 1, 131071, out value)) controls[id] = value;
            }
        }
        catch { controls.Clear(); }
        // Because the catch clears the dictionary, the result holds every valid matching control
        // or nothing.
        return controls;
    }

    internal static object TrySnapshot(object lib, string provider, string cpuFamily,
        Func<string, string, object> error)
    {
        // Unsupported providers or families get null, meaning no snapshot, rather than an error
        // object.
        if (provider != "IntelCore" || (cpuFamily != "AlderLake" && cpuFamily != "RaptorLake")) return null;
        var type = SmbiosMemoryType();
        if (type == null) return null;
        var channels = new List<Dictionary<string, decimal>>();
        var channelIndexes = new List<int>();
        var gears = new HashSet<uint>();
        // Device-open failures also land in the catch below, since every Read happens inside this
        // try.
        try
        {
            // A rejected channel is skipped along with its index, so the channel indexes in the
            // result can have gaps.
            for (int channel = 0; channel < 4; channel++)
            {
                uint gear;
                var timings = DecodeChannel(Read(PreLower[channel]), Read(PreUpper[channel]), Read(Odt[channel]),
                    Read(Scheduler[channel]), Read(Refresh[channel]), out gear);
                if (timings == null) continue;
                channels.Add(timings); channelIndexes.Add(channel); gears.Add(gear);
            }
            if (channels.Count == 0) return error("MEMORY_TIMINGS_UNSUPPORTED",
                "The Intel memory controller did not report trained timings for any channel.");
            // Channels that disagree on gear leave the speed null.
            decimal? speed = gears.Count == 1
                ? DecodeSpeed(Read(DdrHighMemFreq), gears.First()) : null;
            var controls = BroadcastControls(lib);
            // Secondary timings are added only to channels whose primary timings match the broadcast controls.
            bool verified = false;
            // All nine IDs must be present. A matching channel gets tRRD_L from ID 198, tRRD_S
            // from 199 and tFAW from 197, and verified becomes true if any channel matched.
            if (new[] {192u,193u,195u,196u,198u,199u,197u,6002u,6003u}.All(controls.ContainsKey)) foreach (var timings in channels)
                if (timings["tREFI"] == controls[192] && timings["tRFC"] == controls[193] && timings["tRP"] == controls[195] &&
                    timings["tRAS"] == controls[196] && timings["tCL"] == controls[6002] && timings["tRCD"] == controls[6003])
                { timings["tRRD_L"] = controls[198]; timings["tRRD_S"] = controls[199]; timings["tFAW"] = controls[197]; verified = true; }
            var bricks = new List<object>(); for (int i = 0; i < channels.Count; i++) bricks.Add(
                new { channelIndex = channelIndexes[i], timings = channels[i] });
            // secondaryTimings is null when no channel matched the controls.
            return new { ok=true, dataSource="Intel IMC", cpuVendor=provider, dramType=type,
                officialDataRateMTps=speed,
                timingDataSources = new { officialDataRateMTps="mchbar", dramType="smbios", timings="mchbar", secondaryTimings = verified ? "sdk-control" : null },
                imcBriks = bricks };
        }
        catch (Exception failure)
        { return error("MEMORY_TIMINGS_READ_FAILED", "The Intel memory controller could not be read: " + failure.Message); }
    }
}
