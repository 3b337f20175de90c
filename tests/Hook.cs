/*
 * Runs the built program through bash stubs/run from the repository root, writes lines to its
 * standard input, and parses each non-empty output line as JSON. It also builds XTU state files
 * from example.json, reads them back, and calls private static CpuTuningHook methods by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

// Starts the built program as the README does: stubs/run <operation> <family>.
static class Hook
{
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Found once, when the type initializes, by climbing from the test output folder.
    /// </summary>
    internal static readonly string Root = Up(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// If no ancestor holds stubs/run, GetDirectoryName eventually gives null and Path.Combine
    /// throws.
    /// </summary>
    static string Up(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "stubs", "run"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // Each line of the answer, parsed; the lines in input are its standard input.
    internal static List<Dictionary<string, object>> Run(string operation, string family, Dictionary<string, string> env, params string[] input)
    {
        // Operation and family are joined with spaces and not quoted, so each must be one word.
        var start = new ProcessStartInfo("bash", "stubs/run " + operation + " " + family)
        {
            WorkingDirectory = Root, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // These entries add to or override the inherited environment for the child only.
        if (env != null) foreach (var pair in env) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (var process = Process.Start(start))
        {
            // Standard error is drained asynchronously before any input is written, so a child
            // that fills its stderr pipe cannot stall while standard output is read synchronously.
            var error = process.StandardError.ReadToEndAsync();
            foreach (var line in input) process.StandardInput.WriteLine(line);
            // Closing standard input tells the child that no more lines are coming.
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            var lines = output.Split('\n').Where(x => x.Trim().Length > 0).ToList();
            // With no output at all, the exception carries the child's standard error.
            if (lines.Count == 0) throw new Exception("No answer: " + error.Result);
            return lines.Select(x => Json.Deserialize<Dictionary<string, object>>(x)).ToList();
        }
    }

    // A copy of the Intel XTU stand-in's example state, changed by edit; XTU_STATE names it.
    internal static Dictionary<string, string> Xtu(Action<Dictionary<string, object>> edit = null)
    {
        // The example file is read again on every call, so each test gets its own copy in a new
        // temp file.
        var state = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, "stubs", "xtu", "example.json")));
        if (edit != null) edit(state);
        var path = Path.GetTempFileName();
        File.WriteAllText(path, Json.Serialize(state));
        return new Dictionary<string, string> { { "XTU_STATE", path } };
    }

    internal static Dictionary<string, object> Control(Dictionary<string, object> state, int id)
    {
        // Single throws if the id is missing or repeated; Convert.ToInt32 accepts however the
        // serializer boxed the number.
        return ((System.Collections.IEnumerable)state["controls"]).Cast<Dictionary<string, object>>().Single(x => Convert.ToInt32(x["id"]) == id);
    }

    internal static Dictionary<string, object> State(Dictionary<string, string> env)
    {
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(env["XTU_STATE"]));
    }

    // A private member of CpuTuningHook, called.
    internal static object Call(string method, params object[] args)
    {
        // Invoke writes out-parameter results back into args, which the DescribeValues tests read.
        // An exception from the method arrives wrapped in TargetInvocationException.
        return typeof(CpuTuningHook).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    internal static Dictionary<string, object> Answer(string operation, string family, Dictionary<string, string> env = null, string request = "{}")
    {
        // The request is the one input line, and Single requires exactly one output line.
        return Run(operation, family, env, request).Single();
    }
}
