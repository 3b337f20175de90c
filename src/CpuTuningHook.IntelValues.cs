using System;
using System.Collections.Generic;
using System.Linq;

static partial class CpuTuningHook {
    /// <summary>
    /// One value beyond this many leftovers makes IntelDescribeValues return false.
    /// </summary>
    const int MaxExtras = 16;

    // Says why one setting can't be changed, in the processor's own words.
    static string IntelUnavailable(object lib, uint id) {
        // Checks run in the same order as IntelWritable, so the reason given matches the first
        // check that fails.
        foreach (dynamic c in IntelAllControls(lib)) {
            if ((uint)c.Id != id) continue;
            string name = (string)c.Name;
            if (!AllowedIntel(id)) return name + " is not a setting Zalrorix changes.";
            if (!(bool)c.Enabled) return name + " can't be changed right now: the processor has switched it off.";
            if ((bool)c.ReadOnly) return name + " can't be changed: the processor reports it as read-only.";
            if ((bool)c.RequiresReboot) return name + " can't be changed here: it needs a restart of Windows to take effect.";
            return name + " can't be changed right now: the processor lists no values for it.";
        }
        return "Setting " + id + " is not offered by this processor.";
    }

    // Shows the unit 'mV' as 'V'; any other unit is kept.
    static string IntelUnit(string units) {
        return units == "mV" ? "V" : units;
    }

    // True for the settings whose zero value means the default.
    static bool IntelOverrideControl(uint id) {
        // Covers 140 to 162 inclusive and 2500 to 2999.
        return (id >= 140 && id <= 162) || (id >= 2500 && id < 3000);
    }

    // Names the special values a setting may report, or null for an ordinary value.
    static string IntelExtraName(uint id, decimal value) {
        // For 47 and 48, any value above 1000 also reads as Unlimited.
        if (value == 4294967294m || ((id == 47 || id == 48) && value > 1000m)) return "Unlimited";
        if (value == 4294967293m) return "Disabled";
        if (value == 0 && IntelOverrideControl(id)) return "Default";
        return null;
    }

    // Turns a reported list of numbers into a range and a step: the longest run of evenly
    // spaced numbers. Returns false if there are too many values left over to offer.
    static bool IntelDescribeValues(uint id, decimal[] values, out decimal min, out decimal max, out decimal step, out List<decimal> extras) {
        extras = new List<decimal>();
        min = values[0];
        max = values[values.Length - 1];
        step = 1;
        if (values.Length < 2) return true;
        var gaps = new decimal[values.Length - 1];
        for (int i = 0; i < gaps.Length; i++) gaps[i] = values[i + 1] - values[i];
        // The step is the gap shared by most of the list (on a tie, the smallest).
        step = gaps.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
        // Finds the longest run spaced by step, and the earliest run wins a tie. For example, 1,
        // 2, 3, 4, 10, 20 give step 1, range 1 to 4, and extras 10 and 20.
        int runStart = 0, runLength = 0, at = 0;
        while (at < values.Length) {
            int end = at;
            while (end + 1 < values.Length && values[end + 1] - values[end] == step) end++;
            if (end - at + 1 > runLength) { runStart = at; runLength = end - at + 1; }
            at = end + 1;
        }
        min = values[runStart];
        max = values[runStart + runLength - 1];
        for (int i = 0; i < values.Length; i++) {
            if (i >= runStart && i < runStart + runLength) continue;
            // This value is never offered as an extra.
            if (values[i] == 4294967295m) continue;
            extras.Add(values[i]);
            if (extras.Count > MaxExtras) return false;
        }
        return true;
    }
}
