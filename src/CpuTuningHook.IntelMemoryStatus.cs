/*
 * Builds a status object for Intel memory tuning controls by walking what IntelMemoryControls
 * returns and summarizing each control that has supported values. The result also carries the
 * family field and the processor brand string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Linq;
using System.ServiceProcess;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook {
    private static object IntelMemoryStatus(object lib) {
        var items = new List<object>();
        foreach (dynamic ctrl in IntelMemoryControls(lib, true)) {
            if (ctrl.SupportedValues != null) {
                // Values are converted with the invariant culture, deduplicated and sorted
                // ascending, so First and Last give the range.
                decimal[] values = Enumerable.Cast<object>((IEnumerable)ctrl.SupportedValues).Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).Distinct().OrderBy(x => x).ToArray();
                if (values.Length > 0) {
                    // Step is the smallest gap between neighbouring values: {800, 1000, 1100}
                    // gives gaps 200 and 100, so step 100. A single value gives 1.
                    decimal step = values.Length > 1 ? values.Zip(values.Skip(1), (a, b) => b - a).Min() : 1m;
                    items.Add(new {
                        id = ((uint)ctrl.Id).ToString(),
                        label = (string)ctrl.Name,
                        hardwareValue = (decimal)ctrl.ActiveValue,
                        bootValue = (decimal)ctrl.BootValue,
                        minimum = values.First(),
                        maximum = values.Last(),
                        step = step,
                        valueCount = values.Length,
                        enabled = (bool)ctrl.Enabled,
                        isReadOnly = (bool)ctrl.ReadOnly,
                        requiresReboot = (bool)ctrl.RequiresReboot
                    });
                }
            }
        }
        // Supported is false when no control qualified, while available stays true.
        return new { available = true, supported = items.Count > 0, family = family, brandString = (string)IntelContractCall((object)((dynamic)lib).SystemInfoLib.Processor, "IProcessorInfo", "GetBrandString"), controls = items };
    }
}
