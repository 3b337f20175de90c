// Stand-in for Intel XTU's IntelOverclockingSDK.dll, written from
// cpu-tuning-hook's own calls. The hardware is a JSON state file named by the
// environment variable XTU_STATE (stubs/xtu/example.json): it is read when the
// library initializes and refreshes, and Tune writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Intel.Overclocking.SDK.Tuning;

namespace Intel.Overclocking.SDK
{
    public interface ITuningLibrary { List<Control> GetAvailableControls(); }
    public interface IMonitoringLibrary { void Stop(); List<MonitorInfo> GetAvailableMonitors(); bool MonitorIsReady(uint id); double GetValue(uint id); }
    public interface IProcessorInfo
    {
        string GetBrandString(); bool IsSystemUnlocked(); bool IsOverclockSupported();
        bool IsTurboBoostTechnologyEnabled(); bool IsUnderVoltProtectionEnabled(); string ProcessorFamily();
    }
    public interface IOverclockingServiceInfo { string GetOverclockingSdkVersion(); }
    public interface IServiceInfoLibrary { List<DIMMSlot> SpdInfo { get; } }
    public interface IDIMMSlot { string DRAMType { get; } }

    static class Hardware
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        internal static Dictionary<string, object> State;
        static string Path { get { return Environment.GetEnvironmentVariable("XTU_STATE"); } }
        internal static void Load() { State = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path)); }
        internal static void Save() { File.WriteAllText(Path, Json.Serialize(State)); }
        internal static object Get(Dictionary<string, object> item, string key) { object v; return item.TryGetValue(key, out v) ? v : null; }
        internal static bool Is(string key) { return true.Equals(Get(State, key)); }
        internal static List<object> List(object value) { return ((IEnumerable)value ?? new object[0]).Cast<object>().ToList(); }
        internal static decimal Number(object value) { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        internal static List<Dictionary<string, object>> Controls() { return List(Get(State, "controls")).Cast<Dictionary<string, object>>().ToList(); }
    }

    public class IntelOverclockingLibrary
    {
        public TuningLibrary TuningLib { get; private set; }
        public MonitoringLibrary MonitoringLib { get; private set; }
        public SystemInfoLibrary SystemInfoLib { get; private set; }

        public void Initialize()
        {
            Hardware.Load();
            TuningLib = new TuningLibrary();
            MonitoringLib = new MonitoringLibrary();
            SystemInfoLib = new SystemInfoLibrary();
        }

        public bool InitializeCheck() { return Hardware.State != null; }
    }

    public class Control
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public string Units { get; set; }
        public decimal ActiveValue { get; set; }
        public decimal BootValue { get; set; }
        public List<decimal> SupportedValues { get; set; }
        public bool Enabled { get; set; }
        public bool ReadOnly { get; set; }
        public bool RequiresReboot { get; set; }

        // A control of the state file: "range" [min, max, step] and "values" list what it accepts.
        internal static Control From(Dictionary<string, object> item)
        {
            var values = Hardware.List(Hardware.Get(item, "values")).Select(Hardware.Number).ToList();
            var range = Hardware.List(Hardware.Get(item, "range")).Select(Hardware.Number).ToList();
            if (range.Count == 3) for (decimal v = range[0]; v <= range[1]; v += range[2]) values.Add(v);
            return new Control
            {
                Id = (uint)Hardware.Number(item["id"]), Name = (string)item["name"], Units = (string)Hardware.Get(item, "units"),
                ActiveValue = Hardware.Number(item["active"]), BootValue = Hardware.Number(item["boot"]),
                SupportedValues = values.Distinct().OrderBy(x => x).ToList(),
                Enabled = !false.Equals(Hardware.Get(item, "enabled")), ReadOnly = true.Equals(Hardware.Get(item, "readOnly")),
                RequiresReboot = true.Equals(Hardware.Get(item, "requiresReboot"))
            };
        }
    }

    public class TuneResult
    {
        public string GeneralCode { get; private set; }
        public TuneResult(string code) { GeneralCode = code; }
        public static implicit operator bool(TuneResult result) { return result.GeneralCode == "Success"; }
    }

    public class TuningLibrary : ITuningLibrary
    {
        public List<Control> GetAvailableControls() { return Hardware.Controls().Select(Control.From).ToList(); }

        public void RefreshActiveValuesFromHardwareAccess(bool all) { Hardware.Load(); }

        // Sets every proposal or none: each must name an enabled, writable control that lists the value.
        public TuneResult Tune(List<ClientTuningProposal> proposals, out bool reboot)
        {
            reboot = false;
            Hardware.Load();
            var items = Hardware.Controls();
            var changes = new List<KeyValuePair<Dictionary<string, object>, decimal>>();
            foreach (var proposal in proposals)
            {
                var item = items.FirstOrDefault(x => Hardware.Number(x["id"]) == proposal.Id);
                if (item == null) return new TuneResult("InvalidControl");
                var control = Control.From(item);
                if (!control.Enabled || control.ReadOnly || !control.SupportedValues.Contains(proposal.Value)) return new TuneResult("InvalidValue");
                if (control.ActiveValue != proposal.Value) changes.Add(new KeyValuePair<Dictionary<string, object>, decimal>(item, proposal.Value));
            }
            if (changes.Count == 0) return new TuneResult("DidNotAttempt");
            foreach (var change in changes) change.Key["active"] = change.Value;
            // The processor keeps the long-term limit (48) at or below the short-term limit (47).
            var longTerm = items.FirstOrDefault(x => Hardware.Number(x["id"]) == 48);
            var shortTerm = items.FirstOrDefault(x => Hardware.Number(x["id"]) == 47);
            if (longTerm != null && shortTerm != null && Hardware.Number(longTerm["active"]) > Hardware.Number(shortTerm["active"]))
                longTerm["active"] = shortTerm["active"];
            Hardware.Save();
            return new TuneResult("Success");
        }
    }

    public class MonitorInfo { public uint Id { get; set; } }

    // The state's "monitors": monitor id -> value.
    public class MonitoringLibrary : IMonitoringLibrary
    {
        bool started;
        static Dictionary<string, object> Values { get { return Hardware.Get(Hardware.State, "monitors") as Dictionary<string, object> ?? new Dictionary<string, object>(); } }

        public void Start() { started = true; }
        public void Stop() { started = false; }
        public List<MonitorInfo> GetAvailableMonitors() { return Values.Keys.Select(x => new MonitorInfo { Id = uint.Parse(x) }).ToList(); }
        public bool MonitorIsReady(uint id) { return started && Values.ContainsKey(id.ToString()); }
        public double GetValue(uint id) { return Convert.ToDouble(Values[id.ToString()], CultureInfo.InvariantCulture); }
    }

    public class DIMMSlot : IDIMMSlot { public string DRAMType { get; set; } }

    public class ProcessorInfo : IProcessorInfo
    {
        public string GetBrandString() { return (string)Hardware.Get(Hardware.State, "brand"); }
        public bool IsSystemUnlocked() { return Hardware.Is("unlocked"); }
        public bool IsOverclockSupported() { return Hardware.Is("overclockSupported"); }
        public bool IsTurboBoostTechnologyEnabled() { return Hardware.Is("turboBoost"); }
        public bool IsUnderVoltProtectionEnabled() { return Hardware.Is("undervoltProtection"); }
        public string ProcessorFamily() { return (string)Hardware.Get(Hardware.State, "family"); }
    }

    public class ServiceInfo : IOverclockingServiceInfo
    {
        public string GetOverclockingSdkVersion() { return (string)Hardware.Get(Hardware.State, "sdkVersion"); }
    }

    public class SystemInfoLibrary : IServiceInfoLibrary
    {
        public ProcessorInfo Processor { get; } = new ProcessorInfo();
        public ServiceInfo ServiceInfo { get; } = new ServiceInfo();
        public List<DIMMSlot> SpdInfo { get { return Hardware.List(Hardware.Get(Hardware.State, "dimms")).Select(x => new DIMMSlot { DRAMType = (string)x }).ToList(); } }
    }
}

namespace Intel.Overclocking.SDK.Tuning
{
    public class ClientTuningProposal
    {
        public uint Id { get; set; }
        public decimal Value { get; set; }
    }
}
