/*
 * Plain data holders carry per-process figures and a host-wide performance snapshot, and each
 * snapshot is stamped with the running program's version when it is created.
 */
using Agent;
using System;
using System.Reflection;

namespace Websockets
{
    public class SessionHostProcess
    {
        public int ProcessId { get; set; }
        public string Caption { get; set; }
        public int SessionId { get; set; }
        public double WorkingSet { get; set; }
        public double CpuPercent { get; set; }
        public string User { get; set; }
    }

    public class SessionHostInformation
    {
        public string Name { get; set; }
        public DateTime DateTimeUtc { get; set; }
        public float ProcessorUsage { get; set; }
        public float MemoryFree { get; set; }
        public float MemoryUsage { get; set; }
        public float DiskQueueLength { get; set; }
        public float ProcessorQueueLength { get; set; }
        public float UserInputDelay { get; set; }
        public AdvancedEpData AdvancedEp { get; set; }
        /// <summary>
        /// Filled in once per new instance from the entry assembly's version; if there is no entry
        /// assembly, the null-conditional leaves this null.
        /// </summary>
        public string HydraAgentVersion { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version.ToString();
    }
}
