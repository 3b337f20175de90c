/*
 * Checks that setup and status report missing vendor tools, and that the install child launched
 * through a bash stub sends its answer over a named pipe and exits with code 1, with Hook
 * supplying the answers, root directory and JSON serializer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

public class StartTests
{
    [Theory]
    [InlineData("setup", "AMD", "CPU_AMD_RM_NOT_INSTALLED")]
    [InlineData("status", "AMD", "CPU_AMD_RM_NOT_INSTALLED")]
    [InlineData("status", "IntelCore", "CPU_XTU_NOT_INSTALLED")]
    public void AnswersNotInstalledWithoutTheVendorTools(string operation, string family, string code)
    {
        var answer = Hook.Answer(operation, family);
        Assert.Equal(false, answer["ok"]);
        Assert.Equal(code, answer["code"]);
    }

    // The elevated half of setup: its answer goes to the pipe, its exit code is SetupExit's.
    [Fact]
    public async Task InstallChildWritesSetupToThePipeAndExitsWithItsCode()
    {
        // A fresh id gives each run its own pipe name, so parallel or leftover runs don't collide.
        var id = Guid.NewGuid().ToString("N");
        using (var pipe = new NamedPipeServerStream("ZalrorixCpuInstall." + id, PipeDirection.In))
        {
            // The reader starts before the child so the server is already waiting when the child
            // connects; only the first line is read.
            var receiving = Task.Run(() => {
                pipe.WaitForConnection();
                return new StreamReader(pipe).ReadLine();
            });
            var start = new ProcessStartInfo("bash", "stubs/run --install-child AMD " + id) { WorkingDirectory = Hook.Root, UseShellExecute = false };
            using (var child = Process.Start(start))
            {
                child.WaitForExit();
                // Racing against a five-second delay turns a child that never writes into a
                // failure instead of a hang.
                Assert.Same(receiving, await Task.WhenAny(receiving, Task.Delay(5000)));
                var answer = Hook.Json.Deserialize<Dictionary<string, object>>(await receiving);
                Assert.Equal(false, answer["ok"]);
                Assert.Equal("CPU_AMD_RM_NOT_INSTALLED", answer["code"]);
                Assert.Equal(1, child.ExitCode);
            }
        }
    }
}
