/*
 * ImcTests run memory-timings through stubs/run. They supply a register file through
 * IMC_REGISTERS, a memory type through SMBIOS_MEMORY, and XTU state with the real-time memory
 * monitors removed, so the program has to read the memory controller. ImcRuleTests call IntelImc's
 * decoders directly with hand-packed register values, and SmbiosMemoryType through a registry
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// memory-timings from the Intel memory controller, through stubs/run.
public class ImcTests
{
    /// <summary>
    /// The fields are packed so the tests can read them back: PreUpper holds tRCD 38 at bit 19 and
    /// tRAS 76 at bit 10, Odt holds tCL 30 at bit 16, and Refresh holds tRFC 884 at bit 18 and
    /// tREFI 11700 below it. A Scheduler value with the top bit set decodes as gear 2.
    /// </summary>
    const uint PreUpper = (38u << 19) | (76u << 10), Odt = 30u << 16, Scheduler = 0x80000008u, Refresh = (884u << 18) | 11700u;

    // Channels 0 and 1 hold DDR5-6000 CL30-38-38-76 in gear 2; 2 and 3 are empty.
    static Dictionary<string, string> Env(string family, uint preLower)
    {
        var registers = Path.GetTempFileName();
        // The 0x400 bit selects the 100 MHz reference and 30 is the quarter, so with gear 2 the
        // speed is 30 * 2 * 100 = 6000, as asserted.
        var values = new Dictionary<uint, uint> { { IntelImc.DdrHighMemFreq, 0x400u | (30u << 2) } };
        for (int channel = 0; channel < 4; channel++)
        {
            bool used = channel < 2;
            // The empty channels get all-zero registers, which do not decode as plausible, so only
            // channels 0 and 1 appear in the answer.
            values[IntelImc.PreLower[channel]] = used ? preLower : 0;
            values[IntelImc.PreUpper[channel]] = used ? PreUpper : 0;
            values[IntelImc.Odt[channel]] = used ? Odt : 0;
            values[IntelImc.Scheduler[channel]] = used ? Scheduler : 0;
            values[IntelImc.Refresh[channel]] = used ? Refresh : 0;
        }
        File.WriteAllLines(registers, values.Select(x => x.Key + " " + x.Value));
        var env = Hook.Xtu(state =>
        {
            state["family"] = family;
            // Monitor ids of 50000 and above are the real-time memory monitors; keeping only the
            // smaller ids, such as the speed monitor at 5000, leaves no live timings.
            state["monitors"] = ((Dictionary<string, object>)state["monitors"]).Where(x => long.Parse(x.Key) < 50000).ToDictionary(x => x.Key, x => x.Value);
        });
        env["IMC_REGISTERS"] = registers;
        // This variable is the source of the "DDR5" asserted as dramType.
        env["SMBIOS_MEMORY"] = "DDR5";
        return env;
    }

    [Fact]
    public void MemoryTimingsReadTheMemoryControllerWhenTheMonitorsHaveNone()
    {
        var answer = Hook.Answer("memory-timings", "IntelCore", Env("RaptorLake", 38));
        Assert.Equal("Intel IMC", answer["dataSource"]);
        Assert.Equal("DDR5", answer["dramType"]);
        Assert.Equal(6000, answer["officialDataRateMTps"]);
        var channels = ((IEnumerable)answer["imcBriks"]).Cast<Dictionary<string, object>>().ToList();
        Assert.Equal(new object[] { 0, 1 }, channels.Select(x => x["channelIndex"]));
        var timings = (Dictionary<string, object>)channels[1]["timings"];
        Assert.Equal(new object[] { 30, 38, 38, 76, 11700, 884, 2, 2, 12, 8, 32 }, new[] { "tCL", "tRCD", "tRP", "tRAS", "tREFI", "tRFC", "Command rate", "Gear", "tRRD_L", "tRRD_S", "tFAW" }.Select(x => timings[x]));
    }

    [Theory]
    [InlineData("MeteorLake", 38u, "The installed Intel Core tuning service does not publish live memory timings for this processor (MeteorLake).")]
    [InlineData("RaptorLake", 0u, "The Intel memory controller did not report trained timings for any channel.")]
    public void MemoryTimingsAreUnsupportedWithoutAKnownProcessorOrAPlausibleChannel(string family, uint preLower, string error)
    {
        var answer = Hook.Answer("memory-timings", "IntelCore", Env(family, preLower));
        Assert.Equal("MEMORY_TIMINGS_UNSUPPORTED", answer["code"]);
        Assert.Equal(error, answer["error"]);
    }
}

// The decoding rules of IntelImc.
public class ImcRuleTests
{
    static ImcRuleTests()
    {
        // Points MONO_REGISTRY_PATH at a new temp folder before any test in this class writes the
        // registry, so every run starts from an empty store.
        var registry = Path.Combine(Path.GetTempPath(), "imc-registry-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
    }

    [Theory]
    [InlineData(0x80000008u, 2u)]
    [InlineData(0x00008008u, 4u)]
    [InlineData(0x00000008u, 1u)]
    public void DecodeChannelReadsTheGear(uint scheduler, uint gear)
    {
        uint decoded;
        // Only scheduler varies; the other fields carry the plausible DDR5 values, so the gear and
        // a command rate of 2 are what the test checks.
        var timings = IntelImc.DecodeChannel(38, (38u << 19) | (76u << 10), 30u << 16, scheduler, (884u << 18) | 11700u, out decoded);
        Assert.Equal(gear, decoded);
        Assert.Equal(gear, timings["Gear"]);
        Assert.Equal(2m, timings["Command rate"]);
    }

    /// <summary>
    /// Each case breaks one rule while the rest stay plausible; the last one, with every bit set,
    /// is refused as well.
    /// </summary>
    [Theory]
    [InlineData(38u, (38u << 19) | (30u << 10), 30u << 16, 0x08u)] // tRAS below tRCD
    [InlineData(38u, (38u << 19) | (76u << 10), 4u << 16, 0x08u)]  // tCL below 5
    [InlineData(2u, (38u << 19) | (76u << 10), 30u << 16, 0x08u)]  // tRP below 4
    [InlineData(38u, (38u << 19) | (76u << 10), 30u << 16, 0x18u)] // command rate 4
    [InlineData(38u, (38u << 19) | (76u << 10), 30u << 16, uint.MaxValue)]
    public void DecodeChannelRefusesImplausibleRegisters(uint preLower, uint preUpper, uint odt, uint scheduler)
    {
        uint gear;
        Assert.Null(IntelImc.DecodeChannel(preLower, preUpper, odt, scheduler, (884u << 18) | 11700u, out gear));
        // A refused channel also sets the out gear to 0.
        Assert.Equal(0u, gear);
    }

    [Theory]
    [InlineData(0x400u | (30u << 2), 2u, 6000)] // 100 MHz reference: quarter * gear * 100
    [InlineData(18u << 2, 2u, 4800)]            // 133 MHz reference: quarter * gear * 400 / 3
    [InlineData(1u << 2, 1u, null)]             // below 800
    [InlineData(0x400u | (30u << 2), 0u, null)]
    public void DecodeSpeedReadsBothEncodings(uint ddrHigh, uint gear, int? speed)
    {
        Assert.Equal(speed, (int?)IntelImc.DecodeSpeed(ddrHigh, gear));
    }

    // A type 17 structure a type, then the end of the table.
    static byte[] Smbios(params byte[] types)
    {
        var table = new List<byte>();
        foreach (var type in types)
        {
            var device = new byte[21];
            device[0] = 17; device[1] = 21; device[13] = 0x40; device[18] = type;
            table.AddRange(device); table.AddRange(new byte[2]);
        }
        table.AddRange(new byte[] { 127, 4, 0xff, 0xff, 0, 0 });
        return new byte[] { 0, 3, 4, 0 }.Concat(BitConverter.GetBytes(table.Count)).Concat(table).ToArray();
    }

    [Theory]
    [InlineData(new byte[] { 0x22, 0x22 }, "DDR5")]
    [InlineData(new byte[] { 0x1a }, "DDR4")]
    [InlineData(new byte[] { 0x1a, 0x22 }, null)]
    [InlineData(new byte[0], null)]
    public void SmbiosMemoryTypeNeedsOneKnownType(byte[] types, string expected)
    {
        // Overwrites the registry value before every case, so no earlier case's table remains.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\mssmbios\Data", "SMBiosData", Smbios(types));
        Assert.Equal(expected, IntelImc.SmbiosMemoryType());
    }
}
