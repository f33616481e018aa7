using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace S4Bmon.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Keeps only the call lines, in their order, so that log lines written between them do not
        /// affect the comparisons.
        /// </summary>
        static IEnumerable<string> Calls(List<string> lines)
        {
            return lines.Where(l => l.StartsWith("call "));
        }

        [Fact]
        public void StartsAndConnectsOnceTheClientRuns()
        {
            using S4BmonProcess s4bmon = new S4BmonProcess();
            // No script lines are given, so no script file exists yet and GetClient throws with
            // the message that S4Bmon logs here; its version line comes first.
            List<string> lines = s4bmon.ReadUntil("log \"get Lync client failed: Lync client is not running\"");
            Assert.Equal("log \"s4bmon 1.0.0.0\"", lines[0]);

            // Writing the script now lets S4Bmon's next attempt at GetClient succeed, so this test
            // only passes if S4Bmon tries again after a failure.
            s4bmon.Write("user alice", "device Headset (USB Audio)");
            lines = s4bmon.ReadUntil("logon \"username=alice\"");
            Assert.Equal(new[] { "log \"got Lync client\"", "device \"audio=Headset (USB Audio)\"", "logon \"username=alice\"" }, lines.TakeLast(3));
            s4bmon.End("exit");
        }

        [Fact]
        public void TakesTheUserFromTheUriWhereTheSignInNameIsEmpty()
        {
            using S4BmonProcess s4bmon = new S4BmonProcess("self sip:carol@example.com", "wait 500", "uri sip:bob@example.com;gruu", "state SignedIn");
            // No user line is given, so the sign-in name stays empty and S4Bmon falls back to a
            // uri. Before the wait only Self's uri is set, which gives carol. SignedIn then makes
            // S4Bmon log on again, and now the client Uri is set: bob wins, with sip: and ;gruu
            // dropped.
            List<string> lines = s4bmon.ReadUntil("logon \"username=bob@example.com\"");
            Assert.Equal(new[] { "log \"Sign in username is empty, try uri instead\"", "logon \"username=carol@example.com\"",
                                 "log \"Sign in username is empty, try uri instead\"", "logon \"username=bob@example.com\"" },
                         lines.Where(l => l.StartsWith("logon ") || l.StartsWith("log \"Sign in")));
            s4bmon.End("exit");
        }

        [Fact]
        public void ReportsAnIncomingCall()
        {
            using S4BmonProcess s4bmon = new S4BmonProcess("user alice", "self sip:alice@example.com", "wait 500",
                "conversation c1", "join c1 sip:alice@example.com Alice", "join c1 sip:bob@example.com Bob",
                "av c1 Notified", "av c1 Connected", "av c1 Disconnected",
                "conversation c2", "join c2 sip:carol@example.com Carol", "av c2 Notified", "terminate c2");
            // In c1 the remote side is the participant other than Self, with sip: removed.
            // Notified gives ring, Connected gives begin and Disconnected gives end. c2 rings and
            // is then terminated without connecting, which gives end with no begin.
            List<string> lines = s4bmon.ReadUntil("call act=end \"local=alice@example.com\" \"remote=carol@example.com\" \"dir=in\"");
            Assert.Equal(new[]
            {
                "call act=ring \"local=alice@example.com\" \"remote=bob@example.com\" \"dir=in\"",
                "call act=begin \"local=alice@example.com\" \"remote=bob@example.com\" \"dir=in\"",
                "call act=end \"local=alice@example.com\" \"remote=bob@example.com\" \"dir=in\"",
                "call act=ring \"local=alice@example.com\" \"remote=carol@example.com\" \"dir=in\"",
                "call act=end \"local=alice@example.com\" \"remote=carol@example.com\" \"dir=in\""
            }, Calls(lines));
            s4bmon.End("exit");
        }

        [Fact]
        public void ReportsAnOutgoingCallAndAConference()
        {
            using S4BmonProcess s4bmon = new S4BmonProcess("user alice", "self sip:alice@example.com", "wait 500",
                "conversation c2", "join c2 tel: Dana Phone", "av c2 Connecting", "av c2 Connected",
                "join c2 sip:erin@example.com Erin", "leave c2 sip:erin@example.com", "av c2 Disconnected");
            // Connecting marks the call as outgoing. The uri tel: has nothing after the prefix, so
            // the remote side is shown by its display name. Erin joining makes a second remote
            // participant, reported as a change to #conference#; her leaving changes it back.
            List<string> lines = s4bmon.ReadUntil("call act=end \"local=alice@example.com\" \"remote=Dana Phone\" \"dir=out\"");
            Assert.Equal(new[]
            {
                "call act=ring \"local=alice@example.com\" \"remote=Dana Phone\" \"dir=out\"",
                "call act=begin \"local=alice@example.com\" \"remote=Dana Phone\" \"dir=out\"",
                "call act=change \"local=alice@example.com\" \"remote=#conference#\" \"dir=out\"",
                "call act=change \"local=alice@example.com\" \"remote=Dana Phone\" \"dir=out\"",
                "call act=end \"local=alice@example.com\" \"remote=Dana Phone\" \"dir=out\""
            }, Calls(lines));
            s4bmon.End("exit");
        }

        [Fact]
        public void ReportsTheBestCall()
        {
            using S4BmonProcess s4bmon = new S4BmonProcess("user alice", "self sip:alice@example.com",
                "conversation c1", "join c1 sip:bob@example.com Bob", "av c1 Connected", "wait 500",
                "conversation c2", "join c2 sip:carol@example.com Carol", "av c2 Notified", "av c1 Disconnected");
            // c1 is already Connected before the wait, so S4Bmon never sees how it started and
            // reports dir=?. c2's ring is only reported after c1 ends, because the connected call
            // stays the one reported while both exist.
            List<string> lines = s4bmon.ReadUntil("call act=ring \"local=alice@example.com\" \"remote=carol@example.com\" \"dir=in\"");
            Assert.Equal(new[]
            {
                "call act=begin \"local=alice@example.com\" \"remote=bob@example.com\" \"dir=?\"",
                "call act=end \"local=alice@example.com\" \"remote=bob@example.com\" \"dir=?\"",
                "call act=ring \"local=alice@example.com\" \"remote=carol@example.com\" \"dir=in\""
            }, Calls(lines));
            s4bmon.End("exit");
        }

        [Fact]
        public void FollowsTheClient()
        {
            using S4BmonProcess s4bmon = new S4BmonProcess("user alice", "wait 500", "state SignedOut", "user carol", "state SignedIn", "disconnect");
            s4bmon.ReadUntil("logon \"username=alice\"");
            // SignedOut is only logged. The user line followed by SignedIn leads to a new logon
            // with carol, and the disconnect line is then logged.
            List<string> lines = s4bmon.ReadUntil("log \"Lync client disconnected\"");
            Assert.Equal(new[] { "log \"Lync client state changed: SignedOut\"", "log \"Lync client state changed: SignedIn\"",
                                 "logon \"username=carol\"", "log \"Lync client disconnected\"" },
                         lines.Where(l => l.StartsWith("logon ") || l.StartsWith("log \"Lync client")));
            s4bmon.ReadUntil("log \"got Lync client\"");
            s4bmon.End("exit");
        }

        [Fact]
        public void EndsOnExitAndAtTheEndOfInput()
        {
            using (S4BmonProcess s4bmon = new S4BmonProcess("user alice"))
            {
                s4bmon.ReadUntil("logon \"username=alice\"");
                // Closing the input counts as an end of input, and S4Bmon must then exit with code
                // 0.
                s4bmon.End(null);
            }
            using (S4BmonProcess s4bmon = new S4BmonProcess("user alice"))
            {
                s4bmon.ReadUntil("logon \"username=alice\"");
                // Spaces around exit are ignored.
                s4bmon.End("  exit  ");
            }
        }
    }
}
