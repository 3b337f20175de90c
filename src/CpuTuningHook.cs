/*
 * Runs as a one-shot helper that reads one JSON request line from stdin and writes one JSON answer
 * line, dispatching on an operation and a CPU family to setup, AMD handling or Intel handling.
 * Setup checks the vendor service and kernel driver, starts them when already elevated, and
 * otherwise relaunches this executable elevated with --install-child. That child reports its
 * result back over a per-run named pipe and also turns it into an exit code. Before vendor code
 * loads, native stdout is pointed at stderr, so only a private managed writer reaches the response
 * pipe. The static family, sdkDir, installStage and installLog fields are shared state read by
 * path, status and failure reporting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static partial class CpuTuningHook {
    /// <summary>
    /// Returns a pseudo-handle for this process, used as both source and target process in
    /// DuplicateHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int kind);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetStdHandle(int kind, IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
    /// <summary>
    /// _dup2 works on C runtime file descriptors, so native code writing to descriptor 1 is
    /// redirected too, which SetStdHandle alone does not reach.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _dup2(int source, int target);

    /// <summary>
    /// Set from args[1] before anything else runs; FileAt, DriverStatus and the setup steps branch
    /// on "AMD", "IntelCore" or anything else.
    /// </summary>
    private static string family;
    /// <summary>
    /// Read here as null meaning the SDK was not located: FileAt then throws CPU_XTU_NOT_INSTALLED
    /// and DriverStatus reports xtuInstalled false.
    /// </summary>
    private static string sdkDir;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Label of the setup step in progress, copied into failure results as "stage" and used as the
    /// message prefix.
    /// </summary>
    private static string installStage;
    /// <summary>
    /// When non-null, SetupFailure adds it to the result as logPath.
    /// </summary>
    private static string installLog;
    // SDK ids of the real-time memory timing controls (IntelImc's BroadcastNames).
    private static readonly uint[] IntelMemoryIds = { 192, 193, 195, 196, 197, 198, 199, 6002, 6003 };
    // RealTimeMemoryMonitors read for memory-timings.
    private static readonly string[] IntelTimingMonitors = { "tCL", "tRCD", "tRP", "tRAS", "CommandRate", "tREFI", "tRFC", "tRRD_L", "tRRD_S", "tFAW" };

    // cpu-tuning-hook <operation> <family>, one JSON request line on stdin,
    // one JSON answer line on stdout; or --install-child <family> <id>.
    private static int Main(string[] args) {
        // The elevated child takes exactly three arguments, runs setup, and sends the result as
        // one line on the pipe named by the id; Connect throws if the parent's pipe is not there
        // within 5000 ms.
        if (args.Length == 3 && args[0] == "--install-child") {
            family = args[1];
            var result = SetupChecked();
            using (var pipe = new NamedPipeClientStream(".", "ZalrorixCpuInstall." + args[2], PipeDirection.Out)) {
                pipe.Connect(5000);
                // No byte-order mark, and the trailing "\n" is the terminator the parent's reader
                // stops at.
                var bytes = new UTF8Encoding(false).GetBytes(Json.Serialize(result) + "\n");
                pipe.Write(bytes, 0, bytes.Length);
            }
            // The parent compares this exit code with the reported ok flag, so both must agree.
            return SetupExit(result);
        }
        object response;
        try {
            // Missing arguments throw here and come back as a CPU_TUNING_FAILED response rather
            // than a crash.
            string operation = args[0];
            family = args[1];
            // End of input gives null, which becomes "{}", so request is an empty dictionary.
            var request = Json.Deserialize<Dictionary<string, object>>(Console.ReadLine() ?? "{}");
            // Runs after the request is read but before any vendor code loads, so SDK traces land
            // on stderr instead of the response.
            IsolateProtocolOutput();
            if (operation == "setup") response = SetupChecked();
            else if (family == "AMD") response = Amd.Request(request, operation);
            else {
                XtuInstall.Resolve(family);
                response = Intel(request, operation);
            }
        }
        catch (XtuException e) { response = Error(e.Code, e.Message); }
        catch (Exception e) { response = Error("CPU_TUNING_FAILED", e.Message); }
        // Exactly one line; the exit code stays 0 and failures travel as ok=false in the JSON.
        Console.WriteLine(Json.Serialize(response));
        return 0;
    }

    // The request's changes: each with a string id and a value.
    private static List<Dictionary<string, object>> Changes(Dictionary<string, object> request) {
        // A missing "changes" key yields an empty list; a value that is not a list of objects
        // makes ConvertToType throw.
        object changes;
        if (!request.TryGetValue("changes", out changes)) return new List<Dictionary<string, object>>();
        return Json.ConvertToType<List<Dictionary<string, object>>>(changes);
    }

    private static void IsolateProtocolOutput() {
        // Vendor SDKs write traces to native stdout. Keep a private copy of the
        // response pipe for managed console output, then point native FD 1 and the
        // stdout handle at stderr so the one-line JSON result stays clean.
        IntPtr original;
        IntPtr process = GetCurrentProcess();
        // -11 is STD_OUTPUT_HANDLE and option 2 is DUPLICATE_SAME_ACCESS, so the copy keeps
        // writing to the response pipe after the standard handle is repointed.
        if (!DuplicateHandle(process, GetStdHandle(-11), process, out original, 0, false, 2)) throw new Win32Exception();
        // The SafeFileHandle owns the duplicate; AutoFlush makes each WriteLine reach the pipe at
        // once, which the AuthorizeWrite exchange depends on.
        var output = new StreamWriter(new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(original, true), FileAccess.Write), new UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(output);
        // Order matters: Console.Out already holds the copy, so pointing descriptor 1 and the
        // stdout handle at stderr (-12) no longer touches responses; _dup2 returns 0 on success.
        if (_dup2(2, 1) != 0 || !SetStdHandle(-11, GetStdHandle(-12))) throw new IOException("Could not isolate CPU vendor diagnostics from the response pipe.");
    }

    private static Dictionary<string, object> Error(string code, string message) {
        // Common failure shape; callers add fields such as stage, logPath or driver to the
        // returned dictionary.
        return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "error", message } };
    }

    private static bool Admin {
        get {
            // Tests group membership of the current token; when this is false, Setup goes to
            // ElevateSetup instead of starting services itself.
            var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    private static string FileAt(string name) {
        if (family == "AMD") {
            // Each vendor has its own not-installed exception and code when its folder is unknown.
            if (Amd.Folder == null) throw new RmException("CPU_AMD_RM_NOT_INSTALLED", "AMD Ryzen Master is not installed.");
            return Path.Combine(Amd.Folder, name);
        }
        if (sdkDir == null) throw new XtuException("CPU_XTU_NOT_INSTALLED", "Intel Extreme Tuning Utility is not installed.");
        return Path.Combine(sdkDir, name);
    }

    private static ServiceController AmdService() {
        // Matches driver services by name prefix, case-insensitive, prefers a running one, and
        // disposes the rest; returns null when none match, and the caller disposes the result.
        var matching = ServiceController.GetDevices().Where(x => x.ServiceName.StartsWith("AMDRyzenMasterDriver", StringComparison.OrdinalIgnoreCase)).ToList();
        var service = matching.FirstOrDefault(x => x.Status == ServiceControllerStatus.Running) ?? matching.FirstOrDefault();
        foreach (var x in matching) if (x != service) x.Dispose();
        return service;
    }

    private static Dictionary<string, object> DriverStatus() {
        // For non-AMD families the tuning service name differs: IntelCore looks for XTU3SERVICE,
        // any other family for XtuService.
        ServiceController service = family == "AMD" ? AmdService() : ServiceController.GetServices().FirstOrDefault(x => x.ServiceName.Equals(family == "IntelCore" ? "XTU3SERVICE" : "XtuService", StringComparison.OrdinalIgnoreCase));
        try {
            // The kernel device is looked up only for IntelCore; otherwise it is null and the
            // kernel fields report true. Example: IntelCore with its service running but kernel
            // stopped gives running false, kernelInstalled true, kernelRunning false.
            using (var kernel = family == "IntelCore" ? ServiceController.GetDevices().FirstOrDefault(x => new[] { "XTUComponent", "iocbios2" }.Contains(x.ServiceName, StringComparer.OrdinalIgnoreCase)) : null) return new Dictionary<string, object> {
                { "installed", service != null },
                { "service", service == null ? null : service.ServiceName },
                { "running", service != null && service.Status == ServiceControllerStatus.Running && (family != "IntelCore" || kernel != null && kernel.Status == ServiceControllerStatus.Running) },
                { "kernelInstalled", family != "IntelCore" || kernel != null },
                { "kernelRunning", family != "IntelCore" || kernel != null && kernel.Status == ServiceControllerStatus.Running },
                { "adminRequired", !Admin },
                { "xtuInstalled", family == "AMD" ? null : (object)(sdkDir != null) },
                { "xtuVersion", family == "AMD" ? null : XtuInstall.Version },
                { "ryzenMasterVersion", family == "AMD" ? Amd.Version : null }
            };
        } finally { if (service != null) service.Dispose(); }
    }

    private static Dictionary<string, object> SetupFailure(Exception e) {
        // GetBaseException unwraps wrappers such as the AggregateException from the pipe reader
        // task, so the innermost exception decides code and message.
        var failure = e.GetBaseException();
        if (failure is XtuException) {
            var error = Error(((XtuException)failure).Code, failure.Message);
            error["stage"] = installStage;
            return error;
        }
        var win = failure as Win32Exception;
        // Native error 1223 is ERROR_CANCELLED, raised when the elevation prompt is declined;
        // every other failure gets CPU_DRIVER_INSTALL_FAILED with the stage prefixed to the
        // message.
        var result = Error(win != null && win.NativeErrorCode == 1223 ? "CPU_INSTALL_CANCELLED" : "CPU_DRIVER_INSTALL_FAILED", win != null && win.NativeErrorCode == 1223 ? "Driver installation was cancelled." : installStage + ": " + failure.Message);
        result["stage"] = installStage;
        if (installLog != null) result["logPath"] = installLog;
        if (win != null) result["nativeErrorCode"] = win.NativeErrorCode;
        // The status lookup can throw too; it is dropped so the failure result is still returned.
        try { result["driver"] = DriverStatus(); } catch { }
        return result;
    }

    private static object SetupChecked() {
        // Turns every setup exception into a result object, so both the child and the normal path
        // always produce JSON.
        try { return Setup(); }
        catch (Exception e) { return SetupFailure(e); }
    }

    private static int SetupExit(object response) {
        // Serializing then deserializing turns anonymous objects and dictionaries into one
        // dictionary. Missing or false ok gives 1; ok with restartRequired true gives 3010
        // (ERROR_SUCCESS_REBOOT_REQUIRED); otherwise 0.
        var result = Json.Deserialize<Dictionary<string, object>>(Json.Serialize(response));
        if (!result.ContainsKey("ok") || !(bool)result["ok"]) return 1;
        return result.ContainsKey("restartRequired") && (bool)result["restartRequired"] ? 3010 : 0;
    }

    private static object ElevateSetup() {
        // A fresh 32-hex-digit id per run gives a unique pipe name, passed to the child as its
        // third argument.
        var id = Guid.NewGuid().ToString("N");
        // Only this user, Administrators and SYSTEM may connect, and the
        // reported result is capped in size.
        var pipeSecurity = new PipeSecurity();
        pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        using (var pipe = new NamedPipeServerStream("ZalrorixCpuInstall." + id, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, pipeSecurity)) {
            // The reader starts before the child launches so the server already waits for its
            // connection; it stops at a newline or end of stream and throws past 65536 characters.
            var receiving = Task.Factory.StartNew(() => {
                pipe.WaitForConnection();
                using (var reader = new StreamReader(pipe)) {
                    var chars = new List<char>();
                    int b;
                    while ((b = reader.Read()) >= 0 && b != 10) {
                        if (chars.Count >= 65536) throw new Exception("Driver result is too large.");
                        chars.Add((char)b);
                    }
                    return Json.Deserialize<Dictionary<string, object>>(new string(chars.ToArray()));
                }
            });
            // The runas verb with shell execute raises the elevation prompt; declining throws
            // Win32Exception 1223, which SetupFailure reports as cancelled.
            var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--install-child " + family + " " + id) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using (var child = Process.Start(start)) {
                child.WaitForExit();
                // After the child exits, the reader gets 5 seconds; a child that never connected
                // or wrote a line is reported with its exit code.
                if (!receiving.Wait(5000)) return Error("CPU_DRIVER_INSTALL_FAILED", "The elevated installer exited without reporting a result (exit " + child.ExitCode + ").");
                var result = receiving.Result;
                // ok=true must come with exit code 0 or 3010; for example ok=true with exit 1 is
                // rejected, while ok=false results pass through whatever the exit code.
                if (!result.ContainsKey("ok") || ((bool)result["ok"] && child.ExitCode != 0 && child.ExitCode != 3010)) return Error("CPU_DRIVER_INSTALL_FAILED", "The elevated installer returned an inconsistent result.");
                return result;
            }
        }
    }

    /// <summary>
    /// The kernel device starts before the tuning service, and installStage is set before each step
    /// so a timeout or start failure is reported against it.
    /// </summary>
    private static object SetupIntelServices() {
        string serviceName = family == "IntelCore" ? "XTU3SERVICE" : "XtuService";
        installStage = "Intel kernel driver start";
        using (var kernel = ServiceController.GetDevices().FirstOrDefault(x => new[] { "XTUComponent", "iocbios2" }.Contains(x.ServiceName, StringComparer.OrdinalIgnoreCase))) {
            if (kernel == null) throw new XtuException("CPU_XTU_INCOMPLETE", "Intel XTU is installed, but its kernel driver is not registered. Reinstall Intel XTU from the CPU page.");
            if (kernel.Status != ServiceControllerStatus.Running) { kernel.Start(); kernel.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); }
        }
        installStage = "Intel service start";
        using (var service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))) {
            if (service == null) throw new XtuException("CPU_XTU_INCOMPLETE", "Intel XTU is installed, but its tuning service is not registered. Reinstall Intel XTU from the CPU page.");
            if (service.Status != ServiceControllerStatus.Running) {
                // On Core Ultra the tuning service cannot start without an IPF service.
                if (family == "IntelUltra" && !ServiceController.GetServices().Any(x => x.ServiceName.IndexOf("ipf", StringComparison.OrdinalIgnoreCase) >= 0)) throw new XtuException("CPU_IPF_REQUIRED", "Core Ultra tuning also needs Intel Platform Innovation Framework (IPF) from your motherboard vendor. Intel XTU is installed, but its service cannot start without it.");
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
        // Status is read again after starting so the reply shows the new state.
        return new { ok = true, restartRequired = false, driver = DriverStatus() };
    }

    private static object SetupAmdService() {
        installStage = "AMD Ryzen Master driver start";
        // AmdService may return a stopped service, which is started here with a 15-second wait.
        using (var service = AmdService()) {
            if (service == null) throw new RmException("CPU_AMD_RM_DRIVER_MISSING", "AMD Ryzen Master is installed, but its driver is not set up. Open Ryzen Master once, then check again.");
            if (service.Status != ServiceControllerStatus.Running) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); }
        }
        return new { ok = true, restartRequired = false, driver = DriverStatus() };
    }

    private static object Setup() {
        // Example: an Intel family, not elevated, service stopped: status is not running, so
        // ElevateSetup runs, and the child runs Setup again as administrator and reaches
        // SetupIntelServices.
        if (family == "AMD") Amd.Resolve(); else XtuInstall.Resolve(family);
        var status = DriverStatus();
        if ((bool)status["installed"] && (bool)status["running"]) return new { ok = true, alreadyInstalled = true, restartRequired = false, driver = status };
        // An AMD driver that is not registered cannot be installed here, so this fails before any
        // elevation.
        if (family == "AMD" && !(bool)status["installed"]) throw new RmException("CPU_AMD_RM_DRIVER_MISSING", "AMD Ryzen Master is installed, but its driver is not set up. Open Ryzen Master once, then check again.");
        if (!Admin) return ElevateSetup();
        return family == "AMD" ? SetupAmdService() : SetupIntelServices();
    }

    private static bool AllowedIntel(uint id) {
        // Membership test over a fixed id list and ranges: 116 through 138 are inclusive, so 139
        // fails, and 1500 up to but not including 2000, so 1999 passes and 2000 fails.
        return new uint[] { 29, 30, 31, 32, 42, 43, 96, 97, 107, 108, 47, 48, 76, 102, 115 }.Contains(id)
            || (id >= 116 && id <= 138) || (id >= 140 && id <= 162) || (id >= 164 && id <= 186) || (id >= 218 && id <= 230)
            || (id >= 1500 && id < 2000) || (id >= 2500 && id < 3000) || (id >= 3500 && id < 4000) || (id >= 4500 && id < 5000);
    }

    private static void AuthorizeWrite(object before) {
        // Sends the current values as an interim ok line, then blocks until the caller answers on
        // stdin.
        Console.WriteLine(Json.Serialize(new { ok = true, before = before }));
        Console.Out.Flush();
        var chars = new List<char>();
        int b;
        // Read one capped line; only ALLOW approves the write.
        while ((b = Console.Read()) >= 0 && b != 10) {
            if (chars.Count >= MaxExtras) throw new Exception("Invalid CPU write authorization.");
            chars.Add((char)b);
        }
        // Trim lets "ALLOW\r\n" pass as "ALLOW"; any other text, an empty line or end of input
        // throws, and a line reaching MaxExtras characters throws earlier.
        if (new string(chars.ToArray()).Trim() != "ALLOW") throw new Exception("The CPU write was stopped by the workload check.");
    }

    private static dynamic IntelLibrary() {
        // FileAt throws when the SDK folder is unknown; the type is created late-bound, so missing
        // members fail only when called.
        var asm = Assembly.LoadFrom(FileAt("IntelOverclockingSDK.dll"));
        dynamic lib = Activator.CreateInstance(asm.GetType("Intel.Overclocking.SDK.IntelOverclockingLibrary", true));
        lib.Initialize();
        if (!(bool)lib.InitializeCheck()) throw new Exception("The Intel SDK could not connect. Install the Intel driver and check BIOS CPU tuning support.");
        // Monitoring starts and the thread waits 1100 ms before the library is handed to the
        // caller.
        lib.MonitoringLib.Start();
        System.Threading.Thread.Sleep(1100);
        return lib;
    }

    private static object IntelContractCall(object target, string contractName, string methodName, params object[] args) {
        // Single throws unless exactly one interface on the runtime type has this simple name;
        // GetMethod throws on overloads, and the target's own exceptions arrive wrapped in
        // TargetInvocationException.
        var contract = target.GetType().GetInterfaces().Single(x => x.Name == contractName);
        return contract.GetMethod(methodName).Invoke(target, args);
    }
}
