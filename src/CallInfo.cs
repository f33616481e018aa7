/*
 * Holds one conversation's call snapshot: the conversation, its reported state, its direction, and
 * the cleaned local and remote addresses that the monitor compares between events.
 */
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;

namespace S4Bmon
{
    enum CallReportState
    {
        inactive,
        ringing,
        connected
    };

    enum CallDirection
    {
        unknown,
        incoming,
        outgoing
    };

    internal class CallInfo
    {
        public Conversation conv;
        public CallReportState state;
        public CallDirection direction;
        public string local;
        public string remote;

        public CallInfo()
        {
            conv = null;
            state = CallReportState.inactive;
            local = "";
            remote = "";
            direction = CallDirection.unknown;
        }

        /// <summary>
        /// Overwrites every field of the target in place, so the holder of the target keeps its own
        /// object while taking this snapshot's values; the conversation reference itself is shared.
        /// </summary>
        public void CopyTo(CallInfo ci)
        {
            ci.conv = conv;
            ci.state = state;
            ci.local = local;
            ci.remote = remote;
            ci.direction = direction;
        }
    }
}
