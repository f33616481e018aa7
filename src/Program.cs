/*
 * Watches the desktop Lync client and writes one-line events to standard output: log, device,
 * logon and call ring/begin/change/end. Run retries the client connection every second, or every
 * three seconds after a failure, until the console thread reads "exit" or end of input. Each
 * conversation is tracked in callInfos. Any AV modality, conversation state or participant change
 * recomputes that conversation's entry, rescores all entries to choose the one to report, and
 * compares it with reportedCallInfo to decide which call event to print.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using System.Diagnostics;
using System.Reflection;

namespace S4Bmon
{
    class Program
    {
        /// <summary>
        /// Set by the console thread; Run's WaitOne then returns true and the loop ends.
        /// </summary>
        public AutoResetEvent closeEvent = new AutoResetEvent(false);

        /// <summary>
        /// Entries are added by AddConversation and removed on ConversationRemoved;
        /// CheckCallChanged overwrites values in place with CopyTo.
        /// </summary>
        Dictionary<Conversation, CallInfo> callInfos = new Dictionary<Conversation, CallInfo>();
        LyncClient lyncClient;
        /// <summary>
        /// Always the same object, overwritten by CopyTo, so it starts inactive and then holds
        /// whatever was last reported.
        /// </summary>
        CallInfo reportedCallInfo;

        static void Main(string[] args)
        {
            Program p = new Program();
            p.Run(args);
        }

        private
        void ConsoleReadingThreadFunction()
        {
            string line;
            // Stops on end of input (null) or on a line equal to "exit" once surrounding
            // whitespace is trimmed.
            do {
                line = Console.In.ReadLine();
            } while (line != null && line.Trim() != "exit");
            closeEvent.Set();
        }

        string InQuote(string t)
        {
            // Doubles embedded quotes and wraps the result, e.g. a"b becomes "a""b".
            return "\"" + t.Replace("\"", "\"\"") + "\"";
        }

        void output(string t)
        {
            Console.WriteLine(t);
        }

        void lg(string t)
        {
            output("log " + InQuote(t));
        }

        private
        bool TryConnectLyncClient()
        {
            // While connected this returns at once; ClientDisconnected nulls the field so the next
            // loop pass reconnects.
            if (lyncClient != null) {
                return true;
            }

            try {
                lyncClient = LyncClient.GetClient(false);
            }
            catch (Exception ex)
            {
                lg("get Lync client failed: " + ex.Message);
                return false;
            }

            if (lyncClient == null)
            {
                lg("get Lync client failed: null returned");
                return false;
            }

            lg("got Lync client");

            // Conversations that already exist are registered before the ConversationAdded handler
            // is attached.
            foreach (Conversation c in lyncClient.ConversationManager.Conversations)
            {
                lg("existing conversation:");
                AddConversation(c);
            }
            lyncClient.ConversationManager.ConversationAdded += new EventHandler<Microsoft.Lync.Model.Conversation.ConversationManagerEventArgs>(ConversationManager_ConversationAdded);
            lyncClient.ConversationManager.ConversationRemoved += new EventHandler<ConversationManagerEventArgs>(ConversationManager_ConversationRemoved);
            lyncClient.StateChanged += new EventHandler<ClientStateChangedEventArgs>(LyncClient_StateChanged);
            lyncClient.ClientDisconnected += new EventHandler(LyncClient_ClientDisconnected);

            string device = lyncClient.DeviceManager.ActiveAudioDevice.Name;
            output("device " + InQuote("audio=" + device));
            DetectUsername();
            return true;
        }

        void DetectUsername()
        {
            // Fallback order: sign-in user name, then the client Uri, then the self contact Uri,
            // the last two stripped by CleanupContactUri.
            string username = lyncClient.SignInConfiguration.UserName;
            if (username == null || username == "")
            {
                lg("Sign in username is empty, try uri instead");
                username = CleanupContactUri(lyncClient.Uri);
                if (username == "")
                {
                    username = CleanupContactUri(lyncClient.Self.Contact.Uri);
                }
            }
            output("logon " + InQuote("username=" + username));
        }

        void LyncClient_ClientDisconnected(object sender, EventArgs e)
        {
            lg("Lync client disconnected");
            // Only the reference is cleared; callInfos and reportedCallInfo keep their contents
            // across the reconnect.
            lyncClient = null;
        }

        void LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            lg("Lync client state changed: " + lyncClient.State);
            // Re-sends the logon line whenever the client reaches SignedIn.
            if (lyncClient.State == ClientState.SignedIn) {
                DetectUsername();
            }
        }

        CallInfo CreateEmptyCallInfo()
        {
            return new CallInfo { state = CallReportState.inactive };
        }

        void Init()
        {
            lg("s4bmon " + Assembly.GetEntryAssembly().GetName().Version);

            reportedCallInfo = CreateEmptyCallInfo();
        }

        void Run(string[] args)
        {
            Init();

            Thread t = new Thread(new ThreadStart(ConsoleReadingThreadFunction));
            t.Start();

            int sleepTime;
            do
            {
                if (lyncClient != null)
                {
                    String s = lyncClient.State.ToString();
                }

                sleepTime = 1000;
                // Sleeps 1000 ms when connected or already connected, 3000 ms after a failed
                // attempt.
                if (!TryConnectLyncClient())
                {
                    sleepTime = 3000;
                }
            }
            while (!closeEvent.WaitOne(sleepTime));
        }

        void ConversationManager_ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            lg("conversation removed");
            Conversation conv = e.Conversation;
            // Dropping the entry removes the conversation from later scoring in
            // DetermineNewCallInfoToReport.
            callInfos.Remove(conv);
        }

        void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            Conversation c = e.Conversation;
            lg("conversation added:");
            AddConversation(c);
        }

        string CleanupContactUri(string t)
        {
            // Keeps the text after the first ':' and before the next ';', e.g. "sip:user;x=1"
            // becomes "user"; text with neither is returned unchanged.
            int p = t.IndexOf(':');
            if (p != -1)
            {
                t = t.Substring(p + 1);
            }
            int q = t.IndexOf(';');
            if (q != -1)
            {
                t = t.Substring(0, q);
            }
            return t;
        }

        [Conditional("DEBUG")]
        void DebugOptConnected(ref CallReportState state)
        {
            state = CallReportState.connected;
        }

        CallInfo DetermineNewCallInfo(Conversation c, CallInfo ciOld)
        {
            // Starts from the stored entry, so conv and an earlier direction carry over; direction
            // changes only on Notified (incoming) or Connecting (outgoing).
            CallInfo ciNew = new CallInfo();
            callInfos[c].CopyTo(ciNew);

            CallReportState state = CallReportState.inactive;
            Modality avModality = c.Modalities[ModalityTypes.AudioVideo];

            if (avModality.State == ModalityState.Notified)
            {
                ciNew.direction = CallDirection.incoming;
            }
            if (avModality.State == ModalityState.Connecting)
            {
                ciNew.direction = CallDirection.outgoing;
            }

            // Modality states not listed here leave state as inactive.
            switch (avModality.State)
            {
                case ModalityState.Disconnected:
                case ModalityState.Disconnecting:
                    state = CallReportState.inactive;
                    break;
                case ModalityState.Connecting:
                case ModalityState.Notified:
                case ModalityState.Joining:
                case ModalityState.ConnectingToCaller:
                    state = CallReportState.ringing;
                    break;
                case ModalityState.Connected:
                case ModalityState.OnHold:
                case ModalityState.Suspended:
                case ModalityState.Forwarding:
                    state = CallReportState.connected;
                    break;
            }

            // A terminated conversation is always reported inactive, whatever the modality says.
            if (c.State == ConversationState.Terminated)
            {
                state = CallReportState.inactive;
            }

            ciNew.state = state;

            ciNew.local = CleanupContactUri(lyncClient.Self.Contact.Uri);
            ciNew.remote = "";

            int nParticipants = 0;
            // Only participants other than self are counted and considered for remote.
            foreach (Participant p in c.Participants)
            {
                if (p.Contact.Uri == lyncClient.Self.Contact.Uri)
                {
                    continue;
                }
                nParticipants++;

                string uri = CleanupContactUri(p.Contact.Uri);
                /* Optional: Contactgruppen des Teilnehmers auslesen */
                var groupNames = p.Contact.GetContactInformation(ContactInformationType.GroupNames) as List<object>;
                string nm = p.Contact.GetContactInformation(ContactInformationType.DisplayName) as string;
                lg("Participant: " + uri + " nm: " + nm);
                // Falls back to the display name when the cleaned URI is empty.
                if (uri == "")
                {
                    uri = nm;
                }
                int gcount = 0;
                foreach (object g in groupNames)
                {
                    gcount++;
                }
                // The first non-empty-remote participant sets remote, but a later one equal to the
                // previous remote replaces it, keeping remote stable. E.g. old remote "b",
                // participants "a" then "b" gives "b".
                if (ciNew.remote.Length <= 0 || (uri.Length > 0 && uri == ciOld.remote))
                {
                    ciNew.remote = uri;
                }
            }

            // More than one other participant reports the fixed marker instead of a single
            // address.
            if (nParticipants > 1)
            {
                ciNew.remote = "#conference#";
            }

            return ciNew;
        }

        CallInfo DetermineNewCallInfoToReport()
        {
            // Scores are base 1, plus 1 for the currently reported conversation, plus 2 if
            // ringing, plus 4 if connected. E.g. another connected call (5) beats the reported
            // ringing call (4). The strict > keeps the earlier entry on ties. An empty dictionary
            // yields an inactive empty result.
            CallInfo bestCallInfo = CreateEmptyCallInfo();
            int bestScore = 0;
            foreach (KeyValuePair<Conversation, CallInfo> kvp in callInfos)
            {
                int score = 1; // base score so that any call is reported
                if (IsSameConversation(kvp.Key, reportedCallInfo.conv))
                {
                    score++;
                }
                CallInfo ci = kvp.Value;
                CallReportState state = ci.state;
                if (state == CallReportState.ringing)
                {
                    score += 2;
                }
                if (state == CallReportState.connected)
                {
                    score += 4;
                }
                lg("Score " + score + " for conv with Id=" + kvp.Key.Properties[ConversationProperty.ProviderConversationId] + " R=" + ci.remote);
                if (score > bestScore)
                {
                    bestScore = score;
                    ci.CopyTo(bestCallInfo);
                }
            }
            return bestCallInfo;
        }

        bool IsSameConversation(Conversation a, Conversation b)
        {
            if (a == null)
            {
                return false;
            }
            if (b == null)
            {
                return false;
            }
            // Compares by provider conversation id text, not by object reference; null on either
            // side counts as different.
            return a.Properties[ConversationProperty.ProviderConversationId].ToString() == b.Properties[ConversationProperty.ProviderConversationId].ToString();
        }

        void CheckCallChanged(Conversation c)
        {
            // This is the reportedCallInfo object itself; newReportedCallInfo is fresh, so the old
            // values survive until the CopyTo at the end.
            CallInfo oldCallInfo = reportedCallInfo;
            // Stores the recomputed entry before scoring so the ranking sees this conversation's
            // new state.
            CallInfo newCallInfo = DetermineNewCallInfo(c, callInfos[c]);
            newCallInfo.CopyTo(callInfos[c]);
            CallInfo newReportedCallInfo = DetermineNewCallInfoToReport();
            bool convChanged = !IsSameConversation(oldCallInfo.conv, newReportedCallInfo.conv);
            bool changeInRemote = oldCallInfo.remote != newReportedCallInfo.remote ||
                                  oldCallInfo.local  != newReportedCallInfo.local;
            bool callEnded = false;
            // A call ends on a switch of reported conversation, on a ringing call that goes
            // inactive or changes party, or on a connected call that leaves connected.
            if (convChanged)
            {
                callEnded = true;
            }
            if (oldCallInfo.state == CallReportState.ringing)
            {
                if (newReportedCallInfo.state == CallReportState.inactive)
                {
                    callEnded = true;
                }
                if (changeInRemote)
                {
                    callEnded = true;
                }
            }
            if (oldCallInfo.state == CallReportState.connected && newReportedCallInfo.state != CallReportState.connected)
            {
                callEnded = true;
            }
            if (callEnded)
            {
                // An end line is printed only if something was reported; the snapshot is then
                // treated as empty so the new call can produce a ring or begin.
                if (oldCallInfo.state != CallReportState.inactive)
                {
                    output("call act=end " + CallText(oldCallInfo));
                }
                oldCallInfo = CreateEmptyCallInfo();
            }
            // Ringing prints ring on entry to ringing; connected prints begin on entry, or change
            // if already connected and local or remote differs.
            if (newReportedCallInfo.state == CallReportState.ringing && oldCallInfo.state != CallReportState.ringing)
            {
                output("call act=ring " + CallText(newReportedCallInfo));
            }
            else if (newReportedCallInfo.state == CallReportState.connected && oldCallInfo.state != CallReportState.connected)
            {
                output("call act=begin " + CallText(newReportedCallInfo));
            }
            else if (newReportedCallInfo.state == CallReportState.connected && oldCallInfo.state == CallReportState.connected
                     && changeInRemote)
            {
                output("call act=change " + CallText(newReportedCallInfo));
            }
            // Copies the chosen snapshot into the shared object rather than replacing the
            // reference.
            newReportedCallInfo.CopyTo(reportedCallInfo);
        }

        string DirectionText(CallDirection direction)
        {
            switch (direction)
            {
                case CallDirection.incoming:
                    return "in";
                case CallDirection.outgoing:
                    return "out";
                default:
                    return "?";
            }
        }

        string CallText(CallInfo ci)
        {
            // E.g. local a, remote b, incoming gives "local=a" "remote=b" "dir=in".
            return InQuote("local=" + ci.local) + " " + 
                   InQuote("remote=" + ci.remote) + " " +
                   InQuote("dir=" + DirectionText(ci.direction));
        }

        void AddConversation(Conversation c)
        {
            // A fresh entry replaces any existing one for the same conversation.
            CallInfo ci = new CallInfo();
            ci.conv = c;
            callInfos[c] = ci;

            lg("participants:");
            foreach (Participant p in c.Participants)
            {
                lg(p.Contact.Uri);
            }

            Modality avModality = c.Modalities[ModalityTypes.AudioVideo];
            lg("AV Modality: " + avModality.State.ToString());
            // Each handler captures c, so every event rechecks this conversation against all the
            // others.
            avModality.ModalityStateChanged += (sender, e) =>
            {
                lg("AV Modality changed: " + e.NewState);
                CheckCallChanged(c);
            };

            lg("Conversation state: " + c.State);
            c.StateChanged += (sender, e) =>
            {
                lg("State changed: " + e.NewState);
                CheckCallChanged(c);
            };

            // The first check runs after the state handlers are attached, which reports a call
            // already in progress.
            CheckCallChanged(c);

            c.ParticipantAdded += (sender, e) => {
                CheckCallChanged(c);
            };
            c.ParticipantRemoved += (sender, e) => {
                CheckCallChanged(c);
            };
        }
    }
}
