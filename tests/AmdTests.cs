/*
 * Calls CpuTuningHook.Amd.Request in-process against a state file of "name value" lines. The tests
 * check the status readings, the reply to a write, and the codes thrown for states the code
 * refuses to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// AMD through the Ryzen Master stand-in. Amd.Resolve's signature check can't
// pass here, so each test begins behind it, with the stand-in's folder set as
// Ryzen Master's, and calls Amd.Request as Main does.
public class AmdTests
{
    /// <summary>
    /// The baseline state: one name and value per line; a test's extra lines are appended after
    /// these.
    /// </summary>
    const string Values = "mode 6\ncores 16\nparked 2\ntemperature 61.5\npeakCoreVoltage 1.25\navgCoreVoltage 1.1\nsocVoltage 1.05\n" +
        "peakSpeed 5500\npptLimit 142\npptValue 88.25\ntdcLimit 95\ntdcValue 60\nedcLimit 140\nedcValue 90\ncorePower 70\nsocPower 12\n";

    /// <summary>
    /// Every call writes a fresh temp file and overwrites the process-wide RM_STATE variable and
    /// Amd's static Folder and Version, so Resolve never runs.
    /// </summary>
    static object Request(string operation, string extra = "")
    {
        var state = Path.GetTempFileName();
        File.WriteAllText(state, Values + extra);
        Environment.SetEnvironmentVariable("RM_STATE", state);
        CpuTuningHook.Amd.Folder = Path.Combine(Hook.Root, "stubs", "ryzenmaster", "bin");
        CpuTuningHook.Amd.Version = "2.14.0.3205";
        return CpuTuningHook.Amd.Request(new Dictionary<string, object>(), operation);
    }

    [Fact]
    public void StatusReadsTheProcessor()
    {
        var status = (Dictionary<string, object>)Request("status");
        Assert.Equal(true, status["ok"]);
        var readings = (Dictionary<string, object>)status["readings"];
        Assert.Equal(new object[] { 61.5, 1.25, 88.25, 1.05 }, new[] { readings["temperatureC"], readings["voltageV"], readings["packagePowerW"], readings["socVoltageV"] });
        var limits = ((object[])status["limits"]).Cast<Dictionary<string, object>>();
        // The limits come back as doubles, so 142.0 is compared rather than the integer 142, which
        // would not be Equal as an object.
        Assert.Equal(new object[] { 142.0, 95.0, 140.0 }, limits.Select(x => x["value"]));
        var mode = (Dictionary<string, object>)status["mode"];
        Assert.Equal(new object[] { true, true, false, false }, new[] { mode["pbo"], mode["manual"], mode["autoOverclocking"], mode["eco"] });
        var cores = (Dictionary<string, object>)status["cores"];
        // Core counts are compared as uint, so Request must box them as uint; an int 16 would not
        // match 16u.
        Assert.Equal(new object[] { 16u, 2u }, new[] { cores["count"], cores["parked"] });
    }

    [Fact]
    public void WritesAnswerReadOnly()
    {
        // A write returns a dictionary carrying the code instead of throwing.
        Assert.Equal("CPU_AMD_RM_READ_ONLY", ((Dictionary<string, object>)Request("apply"))["code"]);
    }

    [Theory]
    [InlineData("pptLimit 2000\n", "CPU_AMD_RM_UNSUPPORTED_VERSION")]
    [InlineData("type 3\n", "CPU_AMD_RM_UNSUPPORTED_VERSION")]
    [InlineData("processors 0\n", "CPU_AMD_RM_NO_CPU")]
    public void StatusRefusesWhatItCanNotRead(string extra, string code)
    {
        // Each case appends one line to the baseline and expects Request to throw an RmException
        // with that code, rather than return an answer.
        Assert.Equal(code, Assert.Throws<RmException>(() => Request("status", extra)).Code);
    }
}
