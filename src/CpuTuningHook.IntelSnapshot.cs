using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;

internal static partial class CpuTuningHook
{
    /// <summary>
    /// Builds the CPU status: describable controls as knobs, live readings, and processor flags.
    /// </summary>
    private static object IntelSnapshot(dynamic lib, List<object> controls)
    {
        List<object> knobs = new List<object>();
        foreach (dynamic control in controls)
        {
            decimal[] values = ((IEnumerable)control.SupportedValues).Cast<object>().Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).Distinct().OrderBy(x => x).ToArray();
            decimal step, minValue, maxValue;
            List<decimal> extras;
            // Controls with more than 32768 values, or too many leftover values, are left out of
            // knobs. Leftover values carry a label only when IntelExtraName names them.
            if (values.Length <= 32768 && IntelDescribeValues((uint)control.Id, values, out minValue, out maxValue, out step, out extras)) { if (extras.Count > 0) { knobs.Add(new { name = ((uint)control.Id).ToString(), label = (string)control.Name, unit = IntelUnit((string)control.Units), activeValue = (decimal)control.ActiveValue, step = step, minValue = minValue, maxValue = maxValue, values = extras.Select(x => { string label = IntelExtraName((uint)control.Id, x); return label != null ? (object)new { value = x, label = label } : (object)new { value = x }; }).ToList() }); } else { knobs.Add(new { name = ((uint)control.Id).ToString(), label = (string)control.Name, unit = IntelUnit((string)control.Units), activeValue = (decimal)control.ActiveValue, step = step, minValue = minValue, maxValue = maxValue }); } }
        }
        Dictionary<string, object> readings = new Dictionary<string, object>();
        // A reading is added only when its monitor is ready. A failing monitor is skipped rather
        // than failing the snapshot.
        foreach (KeyValuePair<string, uint> meter in new Dictionary<string, uint> { { "temperatureC", 2701131777u }, { "voltageV", 2717909001u }, { "packagePowerW", 1000u }, { "pCoreGHz", 1010u }, { "eCoreGHz", 1011u } })
        {
            try { if ((bool)IntelContractCall(lib.MonitoringLib, "IMonitoringLibrary", "MonitorIsReady", new object[] { meter.Value })) readings[meter.Key] = IntelContractCall(lib.MonitoringLib, "IMonitoringLibrary", "GetValue", new object[] { meter.Value }); }
            catch { }
        }
        // These calls are not guarded, so any failure here throws out of the snapshot.
        return new { available = true, writeAvailable = true, vendor = family, brand = (string)IntelContractCall(lib.SystemInfoLib.Processor, "IProcessorInfo", "GetBrandString", new object[0]), sdkVersion = (string)IntelContractCall(lib.SystemInfoLib.ServiceInfo, "IOverclockingServiceInfo", "GetOverclockingSdkVersion", new object[0]), underVoltActive = (bool)IntelContractCall(lib.SystemInfoLib.Processor, "IProcessorInfo", "IsUnderVoltProtectionEnabled", new object[0]), knobs = knobs, readings = readings };
    }
}
