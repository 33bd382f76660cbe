/*
 * Enumerates the Remote Desktop sessions on the local machine through the wtsapi32 native API,
 * turns each into a WtsSessionInformation object, and can log a session off by its id. GetSessions
 * opens a server handle for the machine name and asks for the native session array. It walks that
 * array one structure size at a time and queries each session for its strings and numbers, freeing
 * every native buffer before the handle is closed. GetSession filters that list by user name. Each
 * public call opens and closes its own handle, so no handle or state is shared between calls.
 */
namespace Rds
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    public static class Sessions
    {
        /// <summary>
        /// One timestamped sample of session metrics. Nothing in this class computes the values;
        /// callers fill them.
        /// </summary>
        public class PerfSessionDatasClass
        {
            /// <summary>
            /// Defaults to the moment the object is created, in UTC, so a sample carries its
            /// creation time unless the caller overwrites it.
            /// </summary>
            public DateTime TimeStampUtc { get; set; } = DateTime.UtcNow;
            public float InputDelay { get; set; }
            public float TcpRtt { get; set; }
            public float UdpRtt { get; set; }
            public float TcpBw { get; set; }
            public float UdpBw { get; set; }
            public float SentR { get; set; }
            public float ReceivedR { get; set; }
            public bool Active { get; set; } = true;
        }

        public class SessionPerformanceCounter
        {
            public System.Diagnostics.PerformanceCounter PerformanceCounter { get; set; }
            public string PerfDataClass { get; set; }
        }

        /// <summary>
        /// GetSessions fills only the identity, client and state fields. Sid, OEMId, the
        /// performance collections, FsLogixData and the reload flag keep their defaults here.
        /// </summary>
        public class WtsSessionInformation
        {
            public string ApplicationName;
            public int ClientBuildNumber;
            public string ClientDirectory;
            public string ClientName;
            public WtsConnect ConnectState;
            public string ConnectStateString;
            public string DomainName;
            public string InitialProgram;
            public string OEMId;
            public int SessionId;
            public string Sid { get; set; } = "";
            public string UserName;
            public string WinStationName;
            public string WorkingDirectory;

            /// <summary>
            /// Initialized to empty collections so callers can add counters or enqueue samples
            /// without a null check.
            /// </summary>
            public List<SessionPerformanceCounter> PerfCounters { get; set; } = [];
            public Queue<PerfSessionDatasClass> PerfDatas { get; set; } = [];
            public Websockets.FsLogixDataClass FsLogixData { get; set; }
            public bool PerformanceCounterReload { get; set; }
        }

        /// <summary>
        /// The members take their implicit values 0, 1, 2 and so on, and are passed to
        /// WTSQuerySessionInformation as those integers. Their order must therefore match the
        /// native enumeration exactly: WTSSessionId is 4 and WTSConnectState is 8.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSSessionInfoEx,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        /// <summary>
        /// Sequential layout lets Marshal.PtrToStructure read one entry of the native array.
        /// Marshal.SizeOf of this struct is the stride used to step to the next entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;

            public WtsConnect State;
        }

        /// <summary>
        /// ConnectState is produced by casting a raw native integer to this enum, so the member
        /// order fixes the mapping. For example, 0 reads as Active and 4 as Disconnected.
        /// </summary>
        public enum WtsConnect
        {
            Active,
            Connected,
            ConnectQuery,
            Shadow,
            Disconnected,
            Idle,
            Listen,
            Reset,
            Down,
            Init
        }

        [DllImport("wtsapi32.dll")]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] string pServerName);

        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll")]
        static extern int WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] int Reserved, [MarshalAs(UnmanagedType.U4)] int Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref int pCount);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll", SetLastError = false)]
        static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool wait);

        public static IntPtr OpenServer(String name)
        {
            return WTSOpenServer(name);
        }

        public static void CloseServer(IntPtr serverHandle)
        {
            WTSCloseServer(serverHandle);
        }

        /// <summary>
        /// Logs off the session with the given id on the local machine. Returns the native result,
        /// or false when the call throws; the exception is written to the console.
        /// </summary>
        public static bool LogoffSession(int id, bool waitForLogoff)
        {
            // The handle is opened by machine name for this call only and is closed in the finally
            // block, whichever way the try block exits.
            var serverHandle = Sessions.OpenServer(Environment.MachineName);

            IntPtr userPtr = IntPtr.Zero;

            try
            {
                // Attempt to logoff the session
                return WTSLogoffSession(serverHandle, id, waitForLogoff);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception querying session information: " + ex);
            }
            finally
            {
                WTSFreeMemory(userPtr);
                Sessions.CloseServer(serverHandle);
            }
            return false;
        }

        /// <summary>
        /// Returns the first session whose user name matches case-insensitively under the invariant
        /// culture, or null when no session matches.
        /// </summary>
        public static WtsSessionInformation GetSession(string userName)
        {
            return GetSessions().FirstOrDefault(n => string.Equals(n.UserName, userName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Builds the list of sessions that have a user name, or returns null when an exception is
        /// caught during enumeration.
        /// </summary>
        public static List<WtsSessionInformation> GetSessions()
        {
            var sessions = new List<WtsSessionInformation>();
            var serverHandle = Sessions.OpenServer(Environment.MachineName);
            IntPtr sessionInfoPtr = IntPtr.Zero;

            try
            {
                IntPtr buffer = IntPtr.Zero;
                var count = 0;
                // Reserved 0 and Version 1 are the arguments passed to the enumeration call. On
                // success it returns nonzero, points sessionInfoPtr at a native array of count
                // entries, and that array is freed in the finally block.
                var returnValue = WTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref count);
                // This is the distance between array entries. In a 64-bit process it is 24 bytes:
                // a 4-byte id plus 4 bytes of padding, an 8-byte pointer, then the 4-byte state
                // plus 4 bytes of padding. The third entry therefore starts at base plus 48.
                var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                var offset = sessionInfoPtr.ToInt64();
                uint bytesReturned = 0;

                // When enumeration fails, the loop is skipped and an empty list is returned, not
                // null.
                if (returnValue != 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        // The struct is copied into managed memory before the offset advances, so
                        // each pass reads the next entry in order.
                        var currentSessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)offset, typeof(WTS_SESSION_INFO));
                        offset += dataSize;
                        var session = new WtsSessionInformation();

                        // Each query allocates its own native buffer, which is freed right after
                        // it is read. A failed query leaves that field at its default, such as
                        // null for strings or 0 for numbers.
                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned))
                        {
                            session.UserName = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSDomainName, out buffer, out bytesReturned))
                        {
                            session.DomainName = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSWinStationName, out buffer, out bytesReturned))
                        {
                            session.WinStationName = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        // The buffer holds an integer rather than a string, so ReadInt32 reads its
                        // first four bytes.
                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSSessionId, out buffer, out bytesReturned))
                        {
                            session.SessionId = Marshal.ReadInt32(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSInitialProgram, out buffer, out bytesReturned))
                        {
                            session.InitialProgram = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSApplicationName, out buffer, out bytesReturned))
                        {
                            session.ApplicationName = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSWorkingDirectory, out buffer, out bytesReturned))
                        {
                            session.WorkingDirectory = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        // Both the enum value and its name are kept. For example, a raw 4 gives
                        // Disconnected and the string "Disconnected".
                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSConnectState, out buffer, out bytesReturned))
                        {
                            session.ConnectState = (WtsConnect)Marshal.ReadInt32(buffer);
                            session.ConnectStateString = session.ConnectState.ToString();
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSClientBuildNumber, out buffer, out bytesReturned))
                        {
                            session.ClientBuildNumber = Marshal.ReadInt32(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSClientName, out buffer, out bytesReturned))
                        {
                            session.ClientName = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        if (WTSQuerySessionInformation(serverHandle, currentSessionInfo.SessionID, WTS_INFO_CLASS.WTSClientDirectory, out buffer, out bytesReturned))
                        {
                            session.ClientDirectory = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }

                        // Sessions with no user name, whether the query failed or returned an
                        // empty string, are left out of the result.
                        if (!string.IsNullOrEmpty(session.UserName))
                            sessions.Add(session);
                    }
                }
                return sessions;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception querying session information: " + ex);
            }
            finally
            {
                WTSFreeMemory(sessionInfoPtr);
                Sessions.CloseServer(serverHandle);
            }
            return null;
        }
    }
}
