// Stand-in for the Lync client and its SDK (conversation side): conversations, their audio/video
// modality and participants, changed by the script lines that LyncClient.cs plays.
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationState
    {
        Active,
        Terminated
    }

    public enum ConversationProperty
    {
        ProviderConversationId
    }

    public enum ModalityTypes
    {
        AudioVideo
    }

    public enum ModalityState
    {
        Disconnected,
        Disconnecting,
        Connecting,
        Notified,
        Joining,
        ConnectingToCaller,
        Connected,
        OnHold,
        Suspended,
        Forwarding
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public Conversation Conversation;
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        public ConversationState NewState;
    }

    /// <summary>
    /// Only the new state is given here; the SDK's arguments also carry the old state.
    /// </summary>
    public class ModalityStateChangedEventArgs : EventArgs
    {
        public ModalityState NewState;
    }

    /// <summary>
    /// These arguments carry no participant in this stub, unlike the Lync SDK, whose
    /// ParticipantCollectionChangedEventArgs name the participant added or removed.
    /// </summary>
    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
    }

    public class Participant
    {
        public Contact Contact = new Contact();
    }

    public class Modality
    {
        public ModalityState State = ModalityState.Disconnected;

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        internal void SetState(ModalityState state)
        {
            State = state;
            ModalityStateChanged?.Invoke(this, new ModalityStateChangedEventArgs { NewState = state });
        }
    }

    public class Conversation
    {
        public ConversationState State = ConversationState.Active;
        public Dictionary<ModalityTypes, Modality> Modalities = new Dictionary<ModalityTypes, Modality> { { ModalityTypes.AudioVideo, new Modality() } };
        public List<Participant> Participants = new List<Participant>();
        public Dictionary<ConversationProperty, object> Properties = new Dictionary<ConversationProperty, object>();

        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;

        internal Conversation(string id)
        {
            Properties[ConversationProperty.ProviderConversationId] = id;
        }

        internal void Join(string uri, string displayName)
        {
            Participant p = new Participant();
            p.Contact.Uri = uri;
            p.Contact.DisplayName = displayName;
            Participants.Add(p);
            ParticipantAdded?.Invoke(this, new ParticipantCollectionChangedEventArgs());
        }

        internal void Leave(string uri)
        {
            Participants.Remove(Participants.Find(p => p.Contact.Uri == uri));
            ParticipantRemoved?.Invoke(this, new ParticipantCollectionChangedEventArgs());
        }

        internal void Terminate()
        {
            State = ConversationState.Terminated;
            StateChanged?.Invoke(this, new ConversationStateChangedEventArgs { NewState = State });
        }
    }

    public class ConversationManager
    {
        public List<Conversation> Conversations = new List<Conversation>();

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;
        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        internal Conversation Find(string id)
        {
            return Conversations.Find(c => (string)c.Properties[ConversationProperty.ProviderConversationId] == id);
        }

        internal void Add(string id)
        {
            Conversation c = new Conversation(id);
            Conversations.Add(c);
            ConversationAdded?.Invoke(this, new ConversationManagerEventArgs { Conversation = c });
        }

        internal void Remove(string id)
        {
            Conversation c = Find(id);
            Conversations.Remove(c);
            ConversationRemoved?.Invoke(this, new ConversationManagerEventArgs { Conversation = c });
        }
    }
}
