/*
 * Checks session enumeration, lookup by user name and logoff against a shared fixed session list.
 * Because one test removes session 3 and tests may run in any order, the other tests either ignore
 * that session or assert only on sessions 1 and 2.
 */
using System.IO;
using System.Linq;
using Rds;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs against stubs/sessions.txt, which the wtsapi32 stand-in reads from the output folder.
    /// Only the logoff test ends a session (carol's, id 3), so the others leave it unasserted.
    /// </summary>
    public class SessionsTests
    {
        [Fact]
        public void GetSessionsReturnsTheUserSessionsWithTheirFields()
        {
            var sessions = Sessions.GetSessions();

            // Session 3 is filtered out because the logoff test may already have removed it.
            Assert.Equal(new[] { 1, 2 }, sessions.Select(s => s.SessionId).Where(id => id != 3));
            var alice = sessions[0];
            Assert.Equal(("alice", "CONTOSO", "RDP-Tcp#3", Sessions.WtsConnect.Active, "Active"),
                (alice.UserName, alice.DomainName, alice.WinStationName, alice.ConnectState, alice.ConnectStateString));
            Assert.Equal(("LAPTOP-ALICE", 22621, @"C:\Windows\System32\mstscax.dll", @"C:\Users\alice"),
                (alice.ClientName, alice.ClientBuildNumber, alice.ClientDirectory, alice.WorkingDirectory));
            var bob = sessions[1];
            Assert.Equal((Sessions.WtsConnect.Disconnected, "notepad.exe", "Notepad"), (bob.ConnectState, bob.InitialProgram, bob.ApplicationName));
        }

        [Fact]
        public void GetSessionsIsEmptyWhenTheEnumerationFails()
        {
            var folder = Directory.GetCurrentDirectory();
            // The test switches the process to an empty temporary folder so that enumeration
            // fails. Assert.Empty then requires a non-null empty result, because it would throw on
            // null.
            var empty = Directory.CreateTempSubdirectory();
            Directory.SetCurrentDirectory(empty.FullName);
            try
            {
                Assert.Empty(Sessions.GetSessions());
            }
            finally
            {
                // The current directory is process-wide, so it is restored before the folder is
                // deleted. Otherwise later tests could not find their session data.
                Directory.SetCurrentDirectory(folder);
                empty.Delete();
            }
        }

        [Fact]
        public void GetSessionMatchesTheUserNameIgnoringCase()
        {
            // The lowercase user alice is found through an uppercase name, and an unknown name
            // gives null.
            Assert.Equal(1, Sessions.GetSession("ALICE").SessionId);
            Assert.Null(Sessions.GetSession("nobody"));
        }

        [Fact]
        public void LogoffSessionEndsTheSession()
        {
            Assert.True(Sessions.LogoffSession(3, true));
            Assert.DoesNotContain(Sessions.GetSessions(), s => s.SessionId == 3);
            // A session id that does not exist makes LogoffSession return false.
            Assert.False(Sessions.LogoffSession(999, false));
        }
    }
}
