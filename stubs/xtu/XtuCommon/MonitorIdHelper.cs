// Stand-in for MonitorIdHelper of Intel XTU's XtuCommon.dll, written from
// cpu-tuning-hook's calls: the ids of the memory monitors that the
// IntelOverclockingSDK stand-in reads from its state file.
namespace IronCity.Common
{
    public static class MonitorIdHelper
    {
        public const uint MemorySpeed = 5000;

        public enum RealTimeMemoryMonitors { tCL, tRCD, tRP, tRAS, CommandRate, tREFI, tRFC, tRRD_L, tRRD_S, tFAW }

        // 50000 + 1000 per shared, 100 per rank, then the monitor's number.
        public static uint GetRealTimeMemoryMonitorId(RealTimeMemoryMonitors monitor, int rank, int shared)
        {
            return 50000u + 1000u * (uint)shared + 100u * (uint)rank + (uint)monitor;
        }
    }
}
