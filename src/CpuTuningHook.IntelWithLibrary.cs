/*
 * Dispatches an Intel tuning request by operation name. Memory operations and "status" are
 * answered before any lock checks, and every other operation is treated as a CPU write. For a
 * write, the processor must report itself unlocked, overclock-capable and with Turbo Boost
 * enabled. Each requested change is then matched to a listed control by id, checked against its
 * supported values and undervolt protection, and turned into a tuning proposal when it differs
 * from the active value. Any failed check returns through IntelRefuse before anything is
 * committed; otherwise the proposals, pre-change values and re-read delegates go to IntelCommit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook
{
    private static object IntelWithLibrary(object lib, Dictionary<string, object> request, string operation)
    {
        if (operation == "memory-status") return IntelMemoryStatus(lib);
        if (operation == "memory-apply" || operation == "memory-restore") return IntelMemoryWrite(lib, request, operation);
        if (operation == "memory-timings") return IntelMemorySnapshot(lib, Assembly.LoadFrom(FileAt("XtuCommon.dll")).GetType("IronCity.Common.MonitorIdHelper", true));
        List<object> controls = IntelControls(lib);
        if (operation == "status") return IntelSnapshot(lib, controls);
        // The lock checks run before the requested changes are read, so a locked system refuses a
        // write whatever it asks for.
        if (!(bool)IntelContractCall((object)((dynamic)lib).SystemInfoLib.Processor, "IProcessorInfo", "IsSystemUnlocked", new object[0]))
            return Error("CPU_TUNING_LOCKED", "The Intel CPU or BIOS has locked CPU overclocking.");
        if (!(bool)IntelContractCall((object)((dynamic)lib).SystemInfoLib.Processor, "IProcessorInfo", "IsOverclockSupported", new object[0]) ||
            !(bool)IntelContractCall((object)((dynamic)lib).SystemInfoLib.Processor, "IProcessorInfo", "IsTurboBoostTechnologyEnabled", new object[0]))
            return Error("CPU_TUNING_LOCKED", "The Intel CPU or BIOS has locked CPU overclocking.");

        List<Dictionary<string, object>> targets = Changes(request);
        if (controls.Count == 0)
            return Error("CPU_TUNING_LOCKED", "The Intel service lists no CPU settings that can be changed right now.");
        // The proposal type is resolved from the assembly that defines the control objects, and
        // the typed list is built by reflection so that IntelCommit receives a real generic list
        // of it.
        Type proposalType = controls[0].GetType().Assembly.GetType("Intel.Overclocking.SDK.Tuning.ClientTuningProposal", true);
        IList proposals = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(proposalType));
        List<object> applied = new List<object>();
        foreach (Dictionary<string, object> target in targets)
        {
            // A non-numeric id makes uint.Parse throw rather than produce a refusal.
            uint id = uint.Parse((string)target["id"], CultureInfo.InvariantCulture);
            // SingleOrDefault throws if two listed controls share an id.
            dynamic control = controls.SingleOrDefault(delegate(object x) { return (uint)((dynamic)x).Id == id; });
            if (control == null) return IntelRefuse(lib, controls, "CPU_CONTROL_UNAVAILABLE", IntelUnavailable(lib, id), id.ToString());
            decimal desired = Convert.ToDecimal(target["value"], CultureInfo.InvariantCulture);
            string unit = IntelUnit((string)control.Units);
            // Supported values are deduplicated and sorted, so 1.2, 1.1, 1.2 becomes [1.1, 1.2]
            // for the message.
            decimal[] accepted = ((IEnumerable)control.SupportedValues).Cast<object>()
                .Select(delegate(object x) { return Convert.ToDecimal(x, CultureInfo.InvariantCulture); }).Distinct()
                .OrderBy(delegate(decimal x) { return x; }).ToArray();
            if (!accepted.Contains(desired))
                return IntelRefuse(lib, controls, "CPU_VALUE_UNSUPPORTED", ((string)control.Name) + " can't be set to " +
                    IntelAmount(desired, unit) + ". The processor accepts " + IntelAccepts(id, accepted, unit) + ".", id.ToString());
            // Only controls whose name contains "voltage" are checked, and only for a value below
            // boot: with boot 1.20, 1.15 is refused and 1.25 passes.
            if ((bool)IntelContractCall((object)((dynamic)lib).SystemInfoLib.Processor, "IProcessorInfo", "IsUnderVoltProtectionEnabled", new object[0]) &&
                ((string)control.Name).IndexOf("voltage", StringComparison.OrdinalIgnoreCase) >= 0 && desired < (decimal)control.BootValue)
                return IntelRefuse(lib, controls, "CPU_UNDERVOLT_PROTECTED", ((string)control.Name) + " can't go below " +
                    IntelAmount((decimal)control.BootValue, unit) + ": BIOS undervolt protection is on, so voltage can only be raised.", id.ToString());
            applied.Add(new { id = id.ToString(), was = (decimal)control.ActiveValue });
            // Targets already at the desired value are recorded in applied but get no proposal.
            if ((decimal)control.ActiveValue != desired) proposals.Add(IntelProposal(proposalType, id, desired));
        }
        // When every target already matches, nothing is committed.
        if (proposals.Count == 0) return new { ok = true, changed = false, applied = applied, cpuTuning = IntelSnapshot(lib, controls) };
        // The active value of every control, not only the targeted ones, is captured before commit
        // and passed to IntelCommit.
        Dictionary<uint, decimal> previous = new Dictionary<uint, decimal>();
        foreach (dynamic control in controls)
            previous[(uint)control.Id] = (decimal)control.ActiveValue;
        return IntelCommit(
            lib, proposals, targets, applied, previous,
            delegate() { return IntelControls(lib); },
            delegate(List<object> rows) { return IntelSnapshot(lib, rows); },
            delegate(uint id, decimal was) { return new { id = id.ToString(), was = was }; },
            proposalType, "CPU_TUNING_READBACK_FAILED", "The requested CPU settings");
    }
}
