/*
 * Applies or restores memory timing values through an SDK whose objects are read dynamically. Only
 * controls that are enabled, writable, need no reboot and list supported values are kept. Rows
 * come from the request, or for a restore from each control whose active value differs from its
 * boot value. Each row is checked and becomes a proposal only if it changes the active value, then
 * IntelCommit receives the proposals with snapshots and a re-read delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook {
    private static object IntelMemoryWrite(object lib, Dictionary<string, object> request, string operation) {
        var timings = ((IEnumerable<dynamic>)IntelMemoryControls(lib, true)).Where(c => c.Enabled && !c.ReadOnly && !c.RequiresReboot && c.SupportedValues != null && ((ICollection)c.SupportedValues).Count > 0).ToList();
        if (timings.Count == 0) return Error("MEMORY_TUNING_UNAVAILABLE", "The Intel service publishes no writable real-time memory controls on this PC.");
        List<Dictionary<string, object>> rows;
        if (operation == "memory-restore") {
            // Example: active 18 and boot 16 yields a row setting 16; with no differences it
            // returns success without committing.
            rows = timings.Where(c => (decimal)c.ActiveValue != (decimal)c.BootValue).Select(c => new Dictionary<string, object> { {"id", ((uint)c.Id).ToString()}, {"value", (decimal)c.BootValue} }).ToList();
            if (rows.Count == 0) return new { ok = true, changes = new object[0], status = IntelMemoryStatus(lib) };
        } else {
            rows = Changes(request);
        }
        // The proposal type comes from the assembly that defined the control objects, and the true
        // argument makes a missing type throw.
        var type = ((object)timings[0]).GetType().Assembly.GetType("Intel.Overclocking.SDK.Tuning.ClientTuningProposal", true);
        var proposals = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
        var validated = new List<object>();
        foreach (var item in rows) {
            uint id = uint.Parse((string)item["id"], CultureInfo.InvariantCulture);
            // An id outside the filtered controls (locked, disabled, reboot-only) gives null and
            // throws below.
            var timing = timings.SingleOrDefault(c => (uint)c.Id == id);
            if (timing == null) throw new Exception("Unsupported or locked memory control: " + id);
            decimal value = Convert.ToDecimal(item["value"], CultureInfo.InvariantCulture);
            if (!((IEnumerable)timing.SupportedValues).Cast<object>().Any(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture) == value)) throw new Exception("Memory value is outside the SDK's supported values: " + id);
            validated.Add(new { id = id.ToString(), previous = (decimal)timing.ActiveValue, boot = (decimal)timing.BootValue });
            // Every row is listed in validated, but only real changes become proposals.
            if ((decimal)timing.ActiveValue != value) proposals.Add(IntelProposal(type, id, value));
        }
        if (proposals.Count == 0) return new { ok = true, noOp = true, changes = validated, status = IntelMemoryStatus(lib) };
        var prior = new Dictionary<uint, decimal>();
        var boot = new Dictionary<uint, decimal>();
        // Snapshots cover all filtered controls, and refresh re-reads exactly those ids.
        foreach (var timing in timings) { prior[(uint)timing.Id] = (decimal)timing.ActiveValue; boot[(uint)timing.Id] = (decimal)timing.BootValue; }
        Func<List<object>> refresh = () => ((IEnumerable<dynamic>)IntelMemoryControls(lib, true)).Where(c => prior.ContainsKey((uint)c.Id)).ToList<object>();
        return IntelCommit(lib, proposals, rows, validated, prior, refresh, current => IntelMemoryStatus(lib),
            (id, was) => (object)new { id = id.ToString(), previous = was, boot = boot[id] }, type, "MEMORY_TUNING_READBACK_FAILED", "The memory timings");
    }
}
