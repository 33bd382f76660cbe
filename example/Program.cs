/*
 * Exercises the session, credential and record types in a fixed order and writes each result to
 * the console. Sessions are listed before and after the logoff of the session found for BOB, so
 * the second listing shows what the logoff changed. One secret target is written, read, deleted
 * and read again. The configuration, disk and host records are built from literal values, and the
 * host record is printed as indented JSON.
 */
using System;
using Newtonsoft.Json;
using Rds;
using Websockets;

namespace Example
{
    /// <summary>
    /// Calls each job of the library with sample values and prints what comes back. On Linux the
    /// sessions and secrets come from the stand-ins in stubs/.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Sessions:");
            PrintSessions();
            var session = Sessions.GetSession("BOB");
            // GetSession returns null when no user matches, so null-conditional access prints
            // empty fields instead of throwing.
            Console.WriteLine($"GetSession(\"BOB\"): {session?.DomainName}\\{session?.UserName}, session {session?.SessionId}");
            if (session != null)
            {
                Console.WriteLine($"LogoffSession({session.SessionId}): {Sessions.LogoffSession(session.SessionId, true)}");
                Console.WriteLine("Sessions after the logoff:");
                PrintSessions();
            }

            Console.WriteLine($"SetSecret: {WindowsCredentialStore.SetSecret("example-secret", "s3cr3t")}");
            Console.WriteLine($"GetSecret: {WindowsCredentialStore.GetSecret("example-secret")}");
            Console.WriteLine($"DeleteSecret: {WindowsCredentialStore.DeleteSecret("example-secret")}");
            // After the delete, GetSecret is expected to return null, which the ?? operator turns
            // into visible text.
            Console.WriteLine($"GetSecret after the delete: {WindowsCredentialStore.GetSecret("example-secret") ?? "null"}");

            // The first counter leaves out Enabled and so prints its default, which the record
            // tests show is true, while the second sets it to false.
            var configuration = JsonConvert.DeserializeObject<MetricConfiguration>(
                "{\"PerformanceCounters\":[{\"Category\":\"Processor\",\"Counter\":\"% Processor Time\",\"PropertyName\":\"ProcessorUsage\",\"InstanceMatch\":0}," +
                "{\"Category\":\"Memory\",\"Counter\":\"Available MBytes\",\"PropertyName\":\"MemoryFree\",\"Enabled\":false}]}");
            foreach (var counter in configuration.PerformanceCounters)
                Console.WriteLine($"Counter {counter.Category}\\{counter.Counter} -> {counter.PropertyName}, enabled: {counter.Enabled}");

            var disk = new FsLogixDataClass { Capacity = 300, FreeSpace = 100 };
            // 300 capacity with 100 free means 200 used, and Usage reports 66 as the record tests
            // expect.
            Console.WriteLine($"FSLogix disk of {disk.Capacity} with {disk.FreeSpace} free: {disk.Usage}% used");

            // AdvancedEp gets an empty instance so that it serializes as a JSON object.
            var host = new SessionHostInformation { Name = Environment.MachineName, DateTimeUtc = DateTime.UtcNow, ProcessorUsage = 12.5f, AdvancedEp = new Agent.AdvancedEpData() };
            Console.WriteLine(JsonConvert.SerializeObject(host, Formatting.Indented));
        }

        private static void PrintSessions()
        {
            // The ?? [] guard turns a null result from GetSessions into an empty loop instead of
            // an exception.
            foreach (var s in Sessions.GetSessions() ?? [])
                Console.WriteLine($"  {s.SessionId} {s.WinStationName} {s.DomainName}\\{s.UserName} {s.ConnectStateString} from {s.ClientName} (build {s.ClientBuildNumber}, {s.ClientDirectory}), program '{s.InitialProgram}' '{s.ApplicationName}' in {s.WorkingDirectory}");
        }
    }
}
