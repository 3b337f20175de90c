/*
 * Reads memory timing, type and speed data from an Intel tuning service library, reached through
 * dynamic access, reflection and IntelContractCall. Intel obtains the library, passes the request
 * to IntelWithLibrary, and then stops the monitoring library whatever happens. IntelMemorySnapshot
 * probes four rank and shared combinations of real-time timing monitors. If none yields the core
 * timings, it falls back to IntelImc and then to an unsupported error. The type and speed helpers
 * return null on any failure, so a snapshot can still be returned without them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal static partial class CpuTuningHook {
    static object Intel(Dictionary<string, object> request, string operation) {
        object lib = IntelLibrary();
        // Stop runs even when IntelWithLibrary throws, and its own exceptions are dropped so they
        // cannot replace the result or the original exception.
        try { return IntelWithLibrary(lib, request, operation); } finally { try { IntelContractCall((object)((dynamic)lib).MonitoringLib, "IMonitoringLibrary", "Stop"); } catch { } }
    }

    static string IntelMemoryType(dynamic lib) {
        try {
            var slots = IntelContractCall(lib.SystemInfoLib, "IServiceInfoLibrary", "get_SpdInfo");
            var types = new HashSet<string>();
            foreach (var slot in slots) {
                var type = Convert.ToString(IntelContractCall(slot, "IDIMMSlot", "get_DRAMType"), CultureInfo.InvariantCulture);
                if (type == "DDR4" || type == "DDR5") types.Add(type);
            }
            // A type is reported only when every recognised slot agrees: two DDR5 slots give
            // "DDR5", while mixed DDR4 and DDR5, or no recognised slot, give null.
            return types.Count == 1 ? types.First() : null;
        } catch { return null; }
    }

    static decimal? IntelMemorySpeed(object monitoring, Type ids, HashSet<uint> available) {
        try {
            // The monitor id is the raw constant of the MemorySpeed field, read by reflection.
            uint id = (uint)ids.GetField("MemorySpeed").GetRawConstantValue();
            if (!available.Contains(id) || !(bool)IntelContractCall(monitoring, "IMonitoringLibrary", "MonitorIsReady", id)) return null;
            decimal value = decimal.Round(Convert.ToDecimal(IntelContractCall(monitoring, "IMonitoringLibrary", "GetValue", id), CultureInfo.InvariantCulture), 0);
            // Readings outside 1000 to 12800 are rejected after rounding, so 5600 is kept and 800
            // becomes null.
            return value >= 1000 && value <= 12800 ? value : (decimal?)null;
        } catch { return null; }
    }

    static object IntelMemoryUnsupported(dynamic lib) {
        string processor = null;
        try { processor = (string)IntelContractCall((object)lib.SystemInfoLib.Processor, "IProcessorInfo", "ProcessorFamily"); } catch { }
        // The processor name is appended only when the lookup above succeeded and returned a
        // non-empty string.
        return Error("MEMORY_TIMINGS_UNSUPPORTED", "The installed Intel " +
            (family == "IntelUltra" ? "Core Ultra" : "Core") +
            " tuning service does not publish live memory timings" +
            (string.IsNullOrEmpty(processor) ? "." : " for this processor (" + processor + ")."));
    }

    static object IntelMemorySnapshot(dynamic lib, Type ids) {
        object monitoring = lib.MonitoringLib;
        Type monitorIds = ids.GetNestedType("RealTimeMemoryMonitors");
        var getId = ids.GetMethod("GetRealTimeMemoryMonitorId");
        // Ids absent from this set are skipped below rather than queried.
        var available = new HashSet<uint>();
        foreach (dynamic item in (IEnumerable)IntelContractCall(monitoring, "IMonitoringLibrary", "GetAvailableMonitors"))
            available.Add((uint)item.Id);
        var modes = new List<object>();
        // Each combination becomes a mode type of 2 * shared + rank, so shared 1 with rank 0 gives
        // type 2.
        for (int shared = 0; shared < 2; shared++) {
            for (int rank = 0; rank < 2; rank++) {
                var values = new Dictionary<string, decimal>();
                foreach (string name in IntelTimingMonitors) {
                    uint monitorId = (uint)getId.Invoke(null, new object[] { Enum.Parse(monitorIds, name), rank, shared });
                    if (!available.Contains(monitorId)) continue;
                    if (!(bool)IntelContractCall(monitoring, "IMonitoringLibrary", "MonitorIsReady", monitorId)) continue;
                    decimal value = Convert.ToDecimal(IntelContractCall(monitoring, "IMonitoringLibrary", "GetValue", monitorId), CultureInfo.InvariantCulture);
                    // Only whole values from 1 to 65535 are kept, so 15.5 or 0 is ignored.
                    if (value <= 0 || value > 65535 || value != decimal.Truncate(value)) continue;
                    // A command rate above 3 is discarded, and the kept value is stored under the
                    // key "Command rate".
                    if (name == "CommandRate" && value > 3) continue;
                    values[name == "CommandRate" ? "Command rate" : name] = value;
                }
                // Other timings are optional, but a mode needs all four of these.
                if (new[] { "tCL", "tRCD", "tRP", "tRAS" }.All(values.ContainsKey))
                    modes.Add(new { type = 2 * shared + rank, timings = values });
            }
        }
        if (modes.Count == 0) {
            string processor = null;
            try { processor = (string)IntelContractCall((object)lib.SystemInfoLib.Processor, "IProcessorInfo", "ProcessorFamily"); } catch { }
            object imc;
            try {
                imc = IntelImc.TrySnapshot((object)lib, family, processor, (code, message) => Error(code, message));
            } finally { IntelImc.CloseDevice(); }
            // A null fallback result becomes the unsupported error.
            return imc ?? IntelMemoryUnsupported((object)lib);
        }
        return new { supported = true, service = "Intel XTU", family = family, type = IntelMemoryType((object)lib), speed = IntelMemorySpeed(monitoring, ids, available), source = new { timings = "monitor", timingType = "spd", speed = "monitor" }, modes = modes };
    }

    static List<object> IntelMemoryControls(dynamic lib, bool refresh) {
        if (refresh) lib.TuningLib.RefreshActiveValuesFromHardwareAccess(false);
        var controls = new List<object>();
        object tuning = lib.TuningLib;
        // Single throws unless exactly one implemented interface has this name.
        var type = tuning.GetType().GetInterfaces().Single(x => x.Name == "ITuningLibrary");
        dynamic available = type.GetMethod("GetAvailableControls").Invoke(tuning, null);
        foreach (dynamic item in available) {
            // Only controls whose ids are in IntelMemoryIds are returned, in the library's order.
            if (IntelMemoryIds.Contains((uint)item.Id)) controls.Add(item);
        }
        return controls;
    }
}
