using System;
using System.ServiceProcess;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Globalization;

static partial class CpuTuningHook
{
    // Every control the tuning library offers, read through its
    // ITuningLibrary interface.
    static List<Object> IntelAllControls(Object lib)
    {
        List<Object> result = new List<Object>();
        object ctls = ((dynamic)lib).TuningLib;
        Type itf = ctls.GetType().GetInterfaces().Single(x => x.Name == "ITuningLibrary");
        foreach (Object c in (IEnumerable)itf.GetMethod("GetAvailableControls").Invoke(ctls, null)) result.Add(c);
        return result;
    }

    // false means the control cannot be written here: it is not allowed, not
    // enabled, read-only, needs a reboot, or offers no supported values.
    static bool IntelWritable(Object c)
    {
        uint id = (uint)((dynamic)c).Id;
        if (!AllowedIntel(id)) return false;
        if (!((dynamic)c).Enabled) return false;
        if (((dynamic)c).ReadOnly) return false;
        if (((dynamic)c).RequiresReboot) return false;
        // Null or empty SupportedValues makes the control unwritable.
        return ((dynamic)c).SupportedValues != null && ((ICollection)((dynamic)c).SupportedValues).Count > 0;
    }

    // The controls of IntelAllControls that can be written on this CPU.
    static List<Object> IntelControls(Object lib)
    {
        // Refresh the library's active values from the hardware before any read.
        ((dynamic)lib).TuningLib.RefreshActiveValuesFromHardwareAccess(false);
        List<Object> result = new List<Object>();
        foreach (Object c in IntelAllControls(lib))
            if (IntelWritable(c)) result.Add(c);
        return result;
    }

    // A decimal in fixed notation, never scientific.
    static string IntelNumber(decimal value) { return value.ToString("0.#########", CultureInfo.InvariantCulture); }

    // One accepted or requested value of a control: the two special values read
    // "Unlimited" and "Disabled", x gets its short form and everything else is
    // followed by its unit, if any.
    static string IntelAmount(decimal value, string unit)
    {
        // The special values are checked before any unit is applied, so they never carry one.
        if (value == 4294967294m) return "Unlimited"; else if (value == 4294967293m) return "Disabled";
        // For example, 45 with "x" gives "45x", and 1.2 with "V" gives "1.2 V".
        if (unit == "x") return IntelNumber(value) + "x"; else if (!String.IsNullOrEmpty(unit)) return IntelNumber(value) + " " + unit; else return IntelNumber(value);
    }

    // Describes in words which values a control accepts: its range and step,
    // followed by any extra presets.
    static string IntelAccepts(uint id, decimal[] values, string unit)
    {
        decimal min, max, step; List<decimal> presets;
        // When there are too many leftover values to list, no range is described.
        if (!IntelDescribeValues(id, values, out min, out max, out step, out presets)) return "only the values it lists";
        string span = min == max ? "only " + IntelAmount(min, unit) : IntelAmount(min, unit) + " to " + IntelAmount(max, unit) + " in steps of " + IntelAmount(step, unit);
        List<string> alternatives = presets.Select(v => IntelExtraName(id, v) ?? IntelAmount(v, unit)).ToList();
        // Joins the presets as "a, b or c". Three presets append ", or a, b or c", and one appends
        // ", or a".
        if (alternatives.Count > 0) span += ", or " + String.Join(", ", alternatives.Take(alternatives.Count - 1).ToArray()) + (alternatives.Count > 1 ? " or " : "") + alternatives.Last();
        return span;
    }

    // The error for a refused write, with the control's id and, when it can be
    // taken, a snapshot of the controls.
    static Dictionary<string, object> IntelRefuse(Object lib, List<Object> controls,
                                                  string code, string message, string id)
    {
        Dictionary<string, object> e = Error(code, message);
        e["controlId"] = id;
        // A snapshot failure still returns the error, just without a snapshot.
        try { e["snapshot"] = IntelSnapshot(lib, controls); } catch { }
        return e;
    }
}
