/*
 * Reads live processor status through the AMD tuning tool's own libraries, and holds the
 * write-and-verify logic used for tuning changes. Request loads the libraries from the resolved
 * folder and obtains a platform object. Initialized walks from that object to the processor
 * device, using the method offsets in Slots with matching delegate types. Read fills a zeroed
 * parameter block, Parse decodes it, Plausible checks it, and Snapshot turns it into a dictionary.
 * Transaction validates requested changes against reported rows, writes them through a callback,
 * polls the read-back, and rewrites the previous values on any mismatch. XtuInstall lists
 * candidate install directories and checks Authenticode signatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook {
    internal static partial class Amd {
        /// <summary>
        /// GetPlatform is a plain exported function, hence Cdecl. The ThisCall delegates below take
        /// the object pointer as their first argument, which is how member functions of the
        /// returned objects receive it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr GetPlatformFn();
        /// <summary>
        /// The result and the cpuOnly flag are marshaled as single bytes (I1), not as four-byte
        /// Win32 BOOLs. Request passes a null vendor pointer and false.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool InitFn(IntPtr self, IntPtr vendor, [MarshalAs(UnmanagedType.I1)] bool cpuOnly);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool UnInitFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr PointerFn(IntPtr self);
        /// <summary>
        /// type and index select the device; Initialized asks for type 0, index 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr GetDeviceFn(IntPtr self, int type, uint index);
        //  Byte offsets of the methods in the Ryzen Master
        //  interface tables.
        static class Slots {
            /// <summary>
            /// Every offset is a multiple of 8. Each slot is always paired with the same delegate
            /// type in this file, for example CpuCoreCount and CpuCorePark with UIntFn, so a slot
            /// and its delegate signature must change together.
            /// </summary>
            public const int PlatformInit = 0;
            public const int PlatformUnInit = 8;
            public const int PlatformDeviceManager = 16;
            public const int ManagerGetDeviceByType = 24;
            public const int DeviceGetType = 56;
            public const int CpuCoreCount = 112;
            public const int CpuCorePark = 120;
            public const int CpuParameters = 136;
        }

        /// <summary>
        /// Read treats a return of 0 as success; the value comes back through the out parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int UIntFn(IntPtr self, out uint value);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int TypeFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int ParametersFn(IntPtr self, IntPtr parameters);
        /// <summary>
        /// Holds one decoded parameter block, plus the core counts that Read sets separately. The
        /// mode flags are derived from Mode on each access.
        /// </summary>
        internal sealed class Reading {
            //  The 4,096-byte AMD parameter block.
            public uint Mode;
            public uint Cores;
            public uint Parked;
            public double Temperature;
            public double PeakCoreVoltage;
            public double AvgCoreVoltage;
            public double SocVoltage;
            public double PeakSpeed;
            public float PptLimit, PptValue;
            public float TdcLimit, TdcValue;
            public float EdcLimit, EdcValue;
            public float CorePower, SocPower;
            /// <summary>
            /// Mode bits: 1 is manual, 2 is PBO, 3 is auto overclocking and 4 to 5 are eco.
            /// Example: Mode 0x36 (54) sets bits 1, 2, 4 and 5, so Manual and Pbo are true,
            /// AutoOverclocking is false, and Eco is (54 &gt;&gt; 4) &amp; 3 = 3.
            /// </summary>
            public bool Pbo { get { return (Mode & 4) != 0; } }
            public bool Manual { get { return (Mode & 2) != 0; } }
            public bool AutoOverclocking { get { return (Mode & 8) != 0; } }
            public uint Eco { get { return (Mode >> 4) & 0x3; } }
        }
        /// <summary>
        /// Double fields sit on 8-byte boundaries and are read as 64-bit values; float fields are
        /// read as 32-bit values. Size is the buffer length that Read allocates and zeroes.
        /// </summary>
        static class Layout {
            public const int Mode = 0x00;
            public const int PeakCoreVoltage = 0x30;
            public const int SocVoltage = 0x40;
            public const int Temperature = 0x48;
            public const int AvgCoreVoltage = 0x50;
            public const int PeakSpeed = 0x60;
            public const int PptLimit = 0x68;
            public const int PptValue = 0x6C;
            public const int TdcLimitVdd = 0x70;
            public const int TdcValueVdd = 0x74;
            public const int EdcLimitVdd = 0x7C;
            public const int EdcValueVdd = 0x80;
            public const int VddcrVddPower = 0xA4;
            public const int VddcrSocPower = 0xA8;
            public const int Size = 0x1000;
        }

        static readonly int[] MinVersion = new[] { 3, 1, 1, 0 };
        //  Ryzen Master binaries are signed under the AMD publisher.
        static readonly Regex AmdSigner = new Regex(@"^CN=""?Advanced Micro Devices",
            RegexOptions.IgnoreCase);
        //  AMD names the folder Ryzen Master <version>, or plainly
        //  "Ryzen Master" on versions that shipped without a number.
        static readonly Regex RmName = new Regex(@"^AMD Ryzen Master(?:\s+\d[\d.]*)?$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Resolves the folder only on first use. It then loads the two libraries and calls the
        /// exported GetPlatform. The rest of the work runs inside Session.
        /// </summary>
        internal static object Request(Dictionary<string, object> request, string operation) {
            if (Folder == null) Resolve();
            //  The Ryzen Master folder is added to the search path so
            //  its own dependencies are found next to each library.
            SetDllDirectory(Folder);
            try {
                // Flag 0x8 is LOAD_WITH_ALTERED_SEARCH_PATH, so each library's dependencies are
                // searched from its own directory first. Device.dll is loaded before Platform.dll,
                // and its handle is used only as a success check.
                if (LoadLibraryExW(Path.Combine(Folder, "Device.dll"), IntPtr.Zero, 0x00000008) ==
                    IntPtr.Zero) {
                    throw new RmException("CPU_AMD_RM_INCOMPLETE",
                        "Device.dll in the AMD Ryzen Master folder could not be loaded (Windows error " +
                        Marshal.GetLastWin32Error() + "). Reinstall Ryzen Master from AMD.");
                }
                var platform = LoadLibraryExW(Path.Combine(Folder, "Platform.dll"), IntPtr.Zero, 0x00000008);
                if (platform == IntPtr.Zero) {
                    throw new RmException("CPU_AMD_RM_INCOMPLETE",
                        "Platform.dll in the AMD Ryzen Master folder could not be loaded (Windows error " +
                        Marshal.GetLastWin32Error() + "). Reinstall Ryzen Master from AMD.");
                }
                // A missing export is reported as an unsupported version, not as a damaged
                // install.
                var entry = GetProcAddress(platform, "GetPlatform");
                if (entry == IntPtr.Zero) {
                    throw new RmException("CPU_AMD_RM_UNSUPPORTED_VERSION",
                        "AMD Ryzen Master " + Version + " has no GetPlatform entry, so Zalrorix can not connect to it.");
                }
                var getPlatform = (GetPlatformFn)Marshal.GetDelegateForFunctionPointer(entry, typeof(GetPlatformFn));
                // instance is the platform object; every later call passes it again as the this
                // argument.
                var instance = getPlatform();
                // Session receives three callbacks in this order: initialise, tear down, and the
                // work that reads the device.
                return Session(() => Method<InitFn>(instance, Slots.PlatformInit)(instance, IntPtr.Zero, false),
                    () => Method<UnInitFn>(instance, Slots.PlatformUnInit)(instance),
                    () => Initialized(instance, request, operation));
            } finally {
                // Runs on success and on every throw, so the search-path change is undone before
                // Request returns.
                SetDllDirectory(null);
            }
        }
        /// <summary>
        /// Walks from the platform to the device manager and then to the first processor device. It
        /// reads the device, then picks the answer by operation.
        /// </summary>
        static object Initialized(IntPtr platform, Dictionary<string, object> request, string operation) {
            var manager = Method<PointerFn>(platform, Slots.PlatformDeviceManager)(platform);
            var cpu = Method<GetDeviceFn>(manager, Slots.ManagerGetDeviceByType)(manager, 0, 0);
            // A null device means no processor was found; a device of the wrong type is treated as
            // an unknown interface layout.
            if (cpu == IntPtr.Zero) {
                throw new RmException("CPU_AMD_RM_NO_CPU", "AMD Ryzen Master reports no supported processor on this PC.");
            }
            //  A processor device reports type 0.
            if (Method<TypeFn>(cpu, Slots.DeviceGetType)(cpu) != 0) {
                throw new RmException("CPU_AMD_RM_UNSUPPORTED_VERSION",
                    "AMD Ryzen Master " + Version + " uses an interface layout Zalrorix does not know.");
            }
            var r = Read(cpu);
            // Only "status" yields a snapshot. Any other operation returns the read-only error
            // while LiveWrites returns false.
            if (operation == "status") return Snapshot(r);
            if (!LiveWrites()) return Error("CPU_AMD_RM_READ_ONLY", ReadOnlyLine());
            throw new Exception("Unsupported AMD operation.");
        }
        static Reading Read(IntPtr cpu) {
            uint cores;
            if (Method<UIntFn>(cpu, Slots.CpuCoreCount)(cpu, out cores) != 0) {
                throw new RmException("CPU_AMD_RM_UNSUPPORTED_VERSION", "AMD Ryzen Master did not report the core count.");
            }
            uint parked;
            // The parked count is optional: a nonzero result leaves parked at 0 instead of failing
            // the read.
            if (Method<UIntFn>(cpu, Slots.CpuCorePark)(cpu, out parked) != 0) parked = 0;
            var block = Marshal.AllocHGlobal(Layout.Size);
            try {
                // Zeroes all 4,096 bytes in 512 eight-byte writes. Any field the library does not
                // fill then reads as 0, which Plausible rejects for Temperature and the three
                // limits.
                for (int o = 0; o < Layout.Size; o += 8) Marshal.WriteInt64(block, o, 0);
                var result = Method<ParametersFn>(cpu, Slots.CpuParameters)(cpu, block);
                if (result != 0) {
                    throw new RmException("CPU_AMD_RM_READ_FAILED", "AMD Ryzen Master could not read the processor (result " +
                        result + "). Close Ryzen Master if it is open, then check again.");
                }
                var reading = Parse(block);
                reading.Cores = cores;
                reading.Parked = parked;
                // Runs after Cores is set, because Plausible also checks the core count.
                if (!Plausible(reading)) {
                    throw new RmException("CPU_AMD_RM_UNSUPPORTED_VERSION",
                        "AMD Ryzen Master " + Version + " answered in a layout Zalrorix does not know, so its values are not used.");
                }
                return reading;
            } finally {
                // In finally, so the unmanaged buffer is released on the throw paths too.
                Marshal.FreeHGlobal(block);
            }
        }
        /// <summary>
        /// Reinterprets raw bits without numeric conversion: d takes 8 bytes as a double and f
        /// takes 4 bytes as a float. Cores and Parked stay 0 for the caller to set.
        /// </summary>
        internal static Reading Parse(IntPtr buffer) {
            Func<int, double> d = o => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(buffer, o));
            Func<int, float> f = o => BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(buffer, o)), 0);
            return new Reading {
                Mode = (uint)Marshal.ReadInt32(buffer, Layout.Mode),
                Temperature = d(Layout.Temperature),
                PeakCoreVoltage = d(Layout.PeakCoreVoltage),
                AvgCoreVoltage = d(Layout.AvgCoreVoltage),
                SocVoltage = d(Layout.SocVoltage),
                PeakSpeed = d(Layout.PeakSpeed),
                PptLimit = f(Layout.PptLimit), PptValue = f(Layout.PptValue),
                TdcLimit = f(Layout.TdcLimitVdd), TdcValue = f(Layout.TdcValueVdd),
                EdcLimit = f(Layout.EdcLimitVdd), EdcValue = f(Layout.EdcValueVdd),
                CorePower = f(Layout.VddcrVddPower), SocPower = f(Layout.VddcrSocPower)
            };
        }
        //  Values outside sane ranges mean the block layout is not
        //  the one expected.
        internal static bool Plausible(Reading r) {
            // NaN and infinity fail, and the bounds are inclusive. Example: a zeroed block gives
            // PptLimit 0, which is below 5, so the reading is rejected. (Mode >> 7) == 0 requires
            // Mode below 128. AvgCoreVoltage, PeakSpeed, the TDC and EDC values and both powers
            // are not checked.
            Func<double, double, double, bool> inside = (v, lo, hi) =>
                !double.IsNaN(v) && !double.IsInfinity(v) && v >= lo && v <= hi;
            return inside(r.PptLimit, 5, 1000) && inside(r.TdcLimit, 1, 1000) &&
                inside(r.EdcLimit, 1, 1000) && inside(r.Temperature, 1, 150) &&
                inside(r.PptValue, 0, 1000) && inside(r.PeakCoreVoltage, 0, 2.5) &&
                inside(r.SocVoltage, 0, 2.5) && ((r.Mode >> 7) == 0) &&
                r.Cores >= 1 && r.Cores <= 256;
        }
        internal static bool LiveWrites() { return false; }
        internal static string ReadOnlyLine() {
            // Version may still be null here, so it falls back to an empty string.
            return "Zalrorix reads AMD Ryzen Master " + (Version ?? "") +
                " live. Changing the processor's limits live is not available yet, so presets go through your BIOS (after a restart).";
        }
        /// <summary>
        /// Reports ok true but ready false, with the read-only code and no controls. Readings are
        /// rounded to 3 decimals and limits to whole numbers; for example, a PptLimit of 141.6
        /// becomes 142. Eco is true when either eco bit is set.
        /// </summary>
        internal static object Snapshot(Reading r) {
            Func<double, double> v = x => Math.Round(x, 3);
            return new Dictionary<string, object> {
                { "ok", true }, { "ready", false },
                { "code", "CPU_AMD_RM_READ_ONLY" }, { "provider", "AMD" }, { "source", "ryzen-master" },
                { "ryzenMasterVersion", Version }, { "error", ReadOnlyLine() },
                { "controls", new object[0] },
                { "readings", new Dictionary<string, object> {
                    { "temperatureC", v(r.Temperature) }, { "voltageV", v(r.PeakCoreVoltage) },
                    { "packagePowerW", v(r.PptValue) }, { "socVoltageV", v(r.SocVoltage) }
                }},
                { "limits", new object[] {
                    new Dictionary<string, object> { { "id", "ppt" }, { "name", "Package power limit" }, { "unit", "W" }, { "value", Math.Round((double)r.PptLimit) } },
                    new Dictionary<string, object> { { "id", "tdc" }, { "name", "Sustained current limit" }, { "unit", "A" }, { "value", Math.Round((double)r.TdcLimit) } },
                    new Dictionary<string, object> { { "id", "edc" }, { "name", "Peak current limit" }, { "unit", "A" }, { "value", Math.Round((double)r.EdcLimit) } }
                }},
                { "mode", new Dictionary<string, object> {
                    { "pbo", r.Pbo }, { "manual", r.Manual }, { "autoOverclocking", r.AutoOverclocking },
                    { "eco", r.Eco != 0 }
                }},
                { "cores", new Dictionary<string, object> { { "count", r.Cores }, { "parked", r.Parked } } }
            };
        }
        /// <summary>
        /// rows are the currently reported controls with id, value, min and max. read re-reads
        /// them, write applies one value and reports acceptance, and snapshot shapes the final
        /// result. The returned rollback list holds the values that were in place before the
        /// change.
        /// </summary>
        internal static object Transaction(List<Dictionary<string, object>> changes,
            List<Dictionary<string, object>> rows, Func<List<Dictionary<string, object>>> read,
            Func<string, decimal, bool> write, Func<List<Dictionary<string, object>>, object> snapshot) {
            var previous = new List<Dictionary<string, object>>();
            // perCore is true for any curve change, all-core or per-core. It decides whether every
            // curve row is captured for rollback.
            bool perCore = changes.Any(c => (string)c["id"] == "curve" || ((string)c["id"]).StartsWith("curve-"));
            // Mixing both kinds is rejected before anything is written.
            if (changes.Any(c => (string)c["id"] == "curve") &&
                changes.Any(c => ((string)c["id"]).StartsWith("curve-"))) {
                throw new Exception("Choose all-core or per-core Curve Optimizer, not both.");
            }
            foreach (var change in changes) {
                // SingleOrDefault throws if two rows share an id.
                var row = rows.SingleOrDefault(x => (string)x["id"] == (string)change["id"]);
                if (row == null) throw new Exception("Unsupported or locked AMD control.");
                var wanted = Convert.ToDecimal(change["value"]);
                // The value must be a whole number within the row's inclusive range. With min 45
                // and max 200, both 12.5 and 201 are rejected.
                if (wanted != decimal.Truncate(wanted) || wanted < Convert.ToDecimal(row["min"]) ||
                    wanted > Convert.ToDecimal(row["max"])) {
                    throw new Exception("AMD setting is outside its reported range.");
                }
                // Curve ids are skipped here because the block below records every curve row at
                // once.
                if ((string)change["id"] != "curve" && !((string)change["id"]).StartsWith("curve-")) {
                    previous.Add(new Dictionary<string, object> { { "id", change["id"] }, { "value", row["value"] } });
                }
            }
            if (perCore) {
                // All per-core rows are captured, changed or not, so a rollback restores the whole
                // curve. The single "curve" row is captured only when no per-core rows exist.
                var expanded = rows.Where(row => ((string)row["id"]).StartsWith("curve-")).ToList();
                if (expanded.Count == 0) expanded.Add(rows.Single(row => (string)row["id"] == "curve"));
                foreach (var row in expanded) {
                    previous.Add(new Dictionary<string, object> { { "id", row["id"] }, { "value", row["value"] } });
                }
            }
            // Each dictionary is copied so that setting targets does not alter previous. Example:
            // ppt reported 142 and a requested 120 gives previous ppt 142 and expected ppt 120.
            var expected = previous.Select(row => new Dictionary<string, object>(row)).ToList();
            foreach (var change in changes) {
                // An all-core "curve" change sets every curve-* entry to the same value. Other ids
                // match only themselves.
                foreach (var row in expected.Where(row => (string)row["id"] == (string)change["id"] ||
                    ((string)change["id"] == "curve" && ((string)row["id"]).StartsWith("curve-")))) row["value"] = change["value"];
            }
            var applied = true;
            string failure = null;
            // Called outside the try, so an exception here leaves Transaction before any write and
            // without a rollback.
            AuthorizeWrite(previous);
            try {
                foreach (var change in changes) {
                    // The first refused write stops the loop, so later changes are never
                    // attempted. The rollback still rewrites every entry in previous.
                    if (!write((string)change["id"], Convert.ToDecimal(change["value"]))) {
                        applied = false;
                        failure = "AMD refused the write for " + Label(rows, (string)change["id"]) +
                            " (" + change["value"] + ").";
                        break;
                    }
                }
                if (applied) {
                    //  Each CPU part applies the limits on its own
                    //  clock, so the read-back is retried briefly
                    //  before a difference counts.
                    for (int attempt = 0; attempt < 10; attempt++) {
                        Thread.Sleep(200);
                        rows = read();
                        if (Matches(expected, rows)) break;
                    }
                    applied = Matches(expected, rows);
                    if (!applied) failure = Mismatch(expected, rows);
                }
            } catch (Exception error) {
                applied = false;
                failure = "AMD Ryzen Master reported: " + error.Message;
            }
            if (!applied) {
                var restored = true;
                foreach (var item in previous) {
                    // write comes before &&, so every previous value is still attempted after an
                    // earlier failure.
                    try { restored = write((string)item["id"], Convert.ToDecimal(item["value"])) && restored; }
                    catch { restored = false; }
                }
                object state = null;
                // restored stays true only when every rewrite was accepted and the fresh read
                // matches previous. A throw from read or snapshot leaves state null.
                try { rows = read(); restored = restored && Matches(previous, rows);
                    state = snapshot(rows); } catch { restored = false; }
                return new { ok = false,
                    code = "CPU_TUNING_READBACK_FAILED",
                    message = "AMD did not confirm the settings. Previous values were submitted for restore." +
                        (string.IsNullOrEmpty(failure) ? "" : " " + failure),
                    detail = failure,
                    restored = restored, rollback = previous,
                    snapshot = state };
            }
            return new { ok = true, rollback = previous, snapshot = snapshot(rows) };
        }
        /// <summary>
        /// Adds a row only for a finite value within 0.001 of a whole number and inside a
        /// non-inverted range. Example: value 88.0004, min 45 and max 142.7 store value 88 and max
        /// 142, while 88.5 adds nothing.
        /// </summary>
        static void Add(List<Dictionary<string, object>> rows, string id, string name, string unit, double value, double min, double max) {
            var rounded = Math.Round(value);
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value - rounded) > 0.001 ||
                max < min || rounded < min || rounded > max) return;
            rows.Add(new Dictionary<string, object> { { "id", id }, { "name", name }, { "unit", unit }, { "value", rounded }, { "min", min }, { "max", Math.Floor(max) }, { "step", 1 } });
        }
        static string Label(List<Dictionary<string, object>> rows, string id) {
            var row = rows.FirstOrDefault(item => (string)item["id"] == id);
            // Falls back to the raw id when the row or its name is missing.
            return row == null || !row.ContainsKey("name") ? id : (string)row["name"];
        }
        /// <summary>
        /// Lists missing rows, unreadable values and differing values in the order of expected. It
        /// returns null when nothing differs. With six differences, the first four are joined and
        /// "; and 2 more" is appended.
        /// </summary>
        static string Mismatch(List<Dictionary<string, object>> expected, List<Dictionary<string, object>> rows) {
            var differences = new List<string>();
            foreach (var want in expected) {
                var row = rows.FirstOrDefault(item => (string)item["id"] == (string)want["id"]);
                if (row == null) {
                    differences.Add(want["id"] + " is no longer reported by AMD");
                    continue;
                }
                if (row["value"] == null) {
                    differences.Add(Label(rows, (string)want["id"]) + " could not be read back");
                    continue;
                }
                if (Convert.ToDecimal(row["value"]) != Convert.ToDecimal(want["value"])) {
                    differences.Add(Label(rows, (string)want["id"]) + " read " + row["value"] + " instead of " + want["value"]);
                }
            }
            if (differences.Count == 0) return null;
            return "AMD reported: " + string.Join("; ", differences.Take(4).ToArray()) +
                (differences.Count > 4 ? "; and " + (differences.Count - 4) + " more" : "") + ".";
        }
        static bool Matches(List<Dictionary<string, object>> expected, List<Dictionary<string, object>> rows) {
            // Every expected id needs a row with a non-null value that is equal as a decimal, so a
            // boxed double 120 matches an int 120. Extra rows are ignored, and an empty expected
            // list matches.
            return expected.All(value => rows.Any(row => (string)row["id"] == (string)value["id"] &&
                row["value"] != null && Convert.ToDecimal(row["value"]) == Convert.ToDecimal(value["value"])));
        }
    }

    internal static partial class XtuInstall {
        internal static string Version;
        internal static string Folder;

        /// <summary>
        /// Returns 0 only when the file's signature verifies; SignatureValid treats any other
        /// status as invalid.
        /// </summary>
        [DllImport("wintrust.dll", CharSet=CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
        //  True when the file carries an Authenticode signature
        //  that chains to a trusted root and is unmodified.
        internal static bool SignatureValid(string path) {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode verification action.
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var info = new WinTrustFileInfo { path = path };
            info.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            // WinTrustData refers to the file info by pointer, so it is copied into unmanaged
            // memory and freed in finally.
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try {
                Marshal.StructureToPtr(info, infoPtr, false);
                // ui 2 shows no UI, choice 1 verifies a file, state 0 keeps no verification state,
                // and revocation 0 with flag 0x10 skips revocation checks.
                var data = new WinTrustData {
                    ui = 2,
                    revocation = 0,
                    choice = 1,
                    file = infoPtr,
                    state = 0,
                    provFlags = 0x10
                };
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                // A window handle of -1 asks the trust provider for no interactive UI.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
            } finally {
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        /// <summary>
        /// Returns directories only, without checking that they exist: the install folders under
        /// each Program Files root first, then the folders of the registered service executables.
        /// </summary>
        static IEnumerable<string> Candidates() {
            var roots = new List<string>();
            foreach (var specialFolder in new[] {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            }) {
                var program = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrEmpty(program)) continue;
                //  One identified package directory.
                var vendor = Path.Combine(program, "Intel", "Intel(R) Extreme Tuning Utility");
                // Three roots per Program Files folder: Drivers, Client and the package folder
                // itself.
                foreach (var location in new[] { "Drivers", "Client", "" }) {
                    roots.Add(string.IsNullOrEmpty(location) ? vendor : Path.Combine(vendor, location));
                }
            }
            //  Both XTU 3.x (XTU3SERVICE) and XTU 6 (XtuService)
            //  register their executable path under these services
            foreach (var service in new[] { "XTU3SERVICE", "XtuService" }) {
                try {
                    // When the key or value is missing, the text becomes empty and the Length
                    // check below skips it.
                    var image = Convert.ToString(Microsoft.Win32.Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + service, "ImagePath", null));
                    var exe = Environment.ExpandEnvironmentVariables(image ?? "").Trim();
                    // Example: "C:\X\svc.exe" -k, in quotes, yields C:\X\svc.exe.
                    if (exe.StartsWith("\"") && exe.IndexOf('"', 1) > 0) {
                        exe = exe.Substring(1, exe.IndexOf('"', 1) - 1);
                    } else {
                        //  Drop the arguments some builds append.
                        var marker = exe.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        // Example: C:\X\svc.exe /run is cut just after ".exe", giving
                        // C:\X\svc.exe.
                        if (marker >= 0) exe = exe.Substring(0, marker + 4);
                    }
                    // Any exception from path handling is swallowed by the empty catch, so one bad
                    // entry skips only that service.
                    if (exe.Length > 0) roots.Add(Path.GetDirectoryName(Path.GetFullPath(exe)));
                } catch {
                }
            }
            // Paths are compared without regard to case, so roots that resolve to the same folder
            // appear once.
            return roots.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
