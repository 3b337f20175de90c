/*
 * IntelTests run the Intel jobs through stubs/run on a fresh copy of example.json for each test,
 * and check both the answer and the state file written back. Jobs that write print two lines: the
 * second input line, "ALLOW" or "DENY", answers a check between them, and lines[1] carries the
 * outcome. IntelRuleTests call private helpers directly through Hook.Call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// The Intel jobs, through stubs/run on the Intel XTU stand-in.
public class IntelTests
{
    static Dictionary<string, object> Knob(Dictionary<string, object> status, string id)
    {
        // Knobs are matched on "name", which holds the control id as a string; a missing id gives
        // null and a repeated one throws.
        return ((IEnumerable)status["knobs"]).Cast<Dictionary<string, object>>().SingleOrDefault(x => (string)x["name"] == id);
    }

    static string Apply(string id, object value)
    {
        // Builds the one-change request {"changes":[{"id":...,"value":...}]} that apply and
        // memory-apply read.
        return Hook.Json.Serialize(new { changes = new[] { new { id = id, value = value } } });
    }

    [Fact]
    public void StatusListsTheWritableControlsAndReadings()
    {
        var status = Hook.Answer("status", "IntelCore", Hook.Xtu());
        // Only these four ids are listed; control 34 cannot be changed and 76 is read-only, as the
        // apply cases below show, and both are left out.
        Assert.Equal(new[] { "29", "47", "48", "102" }, ((IEnumerable)status["knobs"]).Cast<Dictionary<string, object>>().Select(x => (string)x["name"]));
        var limit = Knob(status, "47");
        // Control 47 is described as the run 35 to 253 in steps of 1, while 4095, which lies
        // outside the run, is kept apart as a preset labelled Unlimited.
        Assert.Equal(new object[] { 35, 253, 1 }, new[] { limit["minValue"], limit["maxValue"], limit["step"] });
        var preset = ((IEnumerable)limit["values"]).Cast<Dictionary<string, object>>().Single();
        Assert.Equal(4095, preset["value"]);
        Assert.Equal("Unlimited", preset["label"]);
        Assert.Equal(45, ((Dictionary<string, object>)status["readings"])["temperatureC"]);
    }

    [Fact]
    public void ApplyWithAllowChangesAControl()
    {
        var env = Hook.Xtu();
        // Run returns two answers, one before and one after the ALLOW line, and both must report
        // ok.
        var lines = Hook.Run("apply", "IntelCore", env, Apply("29", 55), "ALLOW");
        Assert.Equal(true, lines[0]["ok"]);
        Assert.Equal(true, lines[1]["ok"]);
        Assert.Equal(55, Knob(Hook.Answer("status", "IntelCore", env), "29")["activeValue"]);
        // Asking again for the active value 55 changes nothing: TuningLibrary.Tune returns
        // DidNotAttempt when every proposal already matches.
        Assert.Equal(false, Hook.Answer("apply", "IntelCore", env, Apply("29", 55))["changed"]);
    }

    [Fact]
    public void ApplyWithoutAllowChangesNothing()
    {
        var env = Hook.Xtu();
        var lines = Hook.Run("apply", "IntelCore", env, Apply("29", 55), "DENY");
        Assert.Equal("The CPU write was stopped by the workload check.", lines[1]["error"]);
        // The state file still holds the example's 53, so nothing was written after DENY.
        Assert.Equal(53, Hook.Control(Hook.State(env), 29)["active"]);
    }

    [Theory]
    [InlineData("29", 90, "CPU_VALUE_UNSUPPORTED", "Performance-core Ratio Limit can't be set to 90x. The processor accepts 8x to 80x in steps of 1x.")]
    [InlineData("34", 100, "CPU_CONTROL_UNAVAILABLE", "Reference Clock is not a setting Zalrorix changes.")]
    [InlineData("76", 300, "CPU_CONTROL_UNAVAILABLE", "Processor Core IccMax can't be changed: the processor reports it as read-only.")]
    public void ApplyRefusesWhatTheControlDoesNotAllow(string id, int value, string code, string error)
    {
        var answer = Hook.Answer("apply", "IntelCore", Hook.Xtu(), Apply(id, value));
        Assert.Equal(code, answer["code"]);
        Assert.Equal(error, answer["error"]);
    }

    [Fact]
    public void UndervoltProtectionRefusesALowerVoltage()
    {
        // With the state's undervoltProtection set, a negative offset on 102 is refused before
        // anything is written.
        var answer = Hook.Answer("apply", "IntelCore", Hook.Xtu(state => state["undervoltProtection"] = true), Apply("102", -0.05m));
        Assert.Equal("CPU_UNDERVOLT_PROTECTED", answer["code"]);
    }

    [Fact]
    public void LongTermLimitAboveTheShortTermOneIsRolledBack()
    {
        var env = Hook.Xtu();
        // Tune sets 47 to 100 and 48 to 150, then lowers 48 to 47's 100 because 150 > 100. The
        // program then finds 48 at 100 instead of 150, reports failure and restores both controls
        // to the example's 253 and 125.
        var request = Hook.Json.Serialize(new { changes = new[] { new { id = "47", value = 100 }, new { id = "48", value = 150 } } });
        var answer = Hook.Run("apply", "IntelCore", env, request, "ALLOW")[1];
        Assert.Equal(false, answer["ok"]);
        Assert.Equal(false, answer["applied"]);
        Assert.Equal(true, answer["rollbackVerified"]);
        Assert.Contains("Turbo Boost Power Max can't stay at 150 W while Turbo Boost Short Power Max is set to 100 W", (string)answer["message"]);
        var state = Hook.State(env);
        Assert.Equal(new object[] { 253, 125 }, new[] { Hook.Control(state, 47)["active"], Hook.Control(state, 48)["active"] });
    }

    [Fact]
    public void MemoryStatusListsTheTimingControls()
    {
        var controls = ((IEnumerable)Hook.Answer("memory-status", "IntelCore", Hook.Xtu())["controls"]).Cast<Dictionary<string, object>>().ToList();
        // Asserts the order of the timing controls as given, and the first one's hardware value of
        // 30.
        Assert.Equal(new[] { "6002", "6003", "195", "196", "192", "193", "197", "198", "199" }, controls.Select(x => (string)x["id"]));
        Assert.Equal(30, controls[0]["hardwareValue"]);
    }

    [Fact]
    public void MemoryApplyChangesATiming()
    {
        var env = Hook.Xtu();
        var answer = Hook.Run("memory-apply", "IntelCore", env, Apply("6002", 32), "ALLOW")[1];
        Assert.Equal(true, answer["ok"]);
        Assert.Equal(32, Hook.Control(Hook.State(env), 6002)["active"]);
    }

    [Fact]
    public void MemoryRestoreBringsBackTheBootValues()
    {
        // The edit runs before the copy is written, so 6002 and 193 start away from their boot
        // values; restore must bring back 30 and 884.
        var env = Hook.Xtu(state => { Hook.Control(state, 6002)["active"] = 32; Hook.Control(state, 193)["active"] = 700; });
        var answer = Hook.Run("memory-restore", "IntelCore", env, "{}", "ALLOW")[1];
        Assert.Equal(true, answer["ok"]);
        var after = Hook.State(env);
        Assert.Equal(new object[] { 30, 884 }, new[] { Hook.Control(after, 6002)["active"], Hook.Control(after, 193)["active"] });
    }

    [Fact]
    public void MemoryTimingsComeFromTheMonitors()
    {
        var answer = Hook.Answer("memory-timings", "IntelCore", Hook.Xtu());
        Assert.Equal("DDR5", answer["type"]);
        Assert.Equal(6000, answer["speed"]);
        // With the full monitors present, the timings come from them, in exactly one mode.
        var timings = (Dictionary<string, object>)((IEnumerable)answer["modes"]).Cast<Dictionary<string, object>>().Single()["timings"];
        Assert.Equal(new object[] { 30, 38, 38, 76, 2 }, new[] { timings["tCL"], timings["tRCD"], timings["tRP"], timings["tRAS"], timings["Command rate"] });
    }
}

// The rules the Intel jobs rest on.
public class IntelRuleTests
{
    [Fact]
    public void AllowedIntelTakesTheWholeLastRange()
    {
        // 4999 must fall inside an allowed range.
        Assert.True((bool)Hook.Call("AllowedIntel", 4999u));
    }

    [Fact]
    public void DescribeValuesTakesTheLongestEvenRunAndKeepsTheRestAsPresets()
    {
        // The four nulls are out slots that Invoke fills. 0 to 40 in steps of 10 is the longest
        // evenly spaced run, 45 and 4095 stay as presets, and 4294967295 appears in neither.
        var args = new object[] { 48u, new[] { 0m, 10m, 20m, 30m, 40m, 45m, 4095m, 4294967295m }, null, null, null, null };
        Assert.True((bool)Hook.Call("IntelDescribeValues", args));
        Assert.Equal(new object[] { 0m, 40m, 10m }, args.Skip(2).Take(3));
        Assert.Equal(new List<decimal> { 45m, 4095m }, args[5]);
    }

    [Fact]
    public void DescribeValuesGivesUpPastTheLimitOfPresets()
    {
        // 0 to 9 is the longest run, and the 17 values 100 + x², for x from 0 to 16, would all be
        // left as presets; that is more than the helper keeps, so it returns false.
        var values = Enumerable.Range(0, 10).Select(x => (decimal)x).Concat(Enumerable.Range(0, 17).Select(x => 100m + x * x)).ToArray();
        Assert.False((bool)Hook.Call("IntelDescribeValues", 29u, values, null, null, null, null));
    }

    [Theory]
    [InlineData(48u, new[] { 35, 36, 37, 4095 }, "W", "35 W to 37 W in steps of 1 W, or Unlimited")]
    [InlineData(140u, new[] { 0, 10, 11, 12, 20 }, "x", "10x to 12x in steps of 1x, or Default or 20x")]
    [InlineData(29u, new[] { 42 }, "x", "only 42x")]
    public void AcceptsDescribesTheRangeAndPresets(uint id, int[] values, string unit, string expected)
    {
        Assert.Equal(expected, Hook.Call("IntelAccepts", id, values.Select(x => (decimal)x).ToArray(), unit));
    }
}
