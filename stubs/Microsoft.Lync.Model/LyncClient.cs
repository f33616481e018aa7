// Stand-in for the Lync client and its SDK (client side): no Skype for Business client runs here.
// The client is played from the script file that the environment variable LYNC_STANDIN names
// (see README.md): the lines up to the first "wait" before GetClient returns, the rest on a
// background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Lync.Model.Conversation;

namespace Microsoft.Lync.Model
{
    /// <summary>
    /// Only two states exist here, while the SDK's ClientState also has others such as SigningIn
    /// and SigningOut.
    /// </summary>
    public enum ClientState
    {
        SignedOut,
        SignedIn
    }

    public enum ContactInformationType
    {
        DisplayName,
        GroupNames
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
    }

    public class Contact
    {
        public string Uri = "";
        internal string DisplayName = "";

        public object GetContactInformation(ContactInformationType type)
        {
            if (type == ContactInformationType.DisplayName)
            {
                return DisplayName;
            }
            return new List<object>();
        }
    }

    public class Self
    {
        public Contact Contact = new Contact();
    }

    public class SignInConfiguration
    {
        public string UserName = "";
    }

    public class AudioDevice
    {
        public string Name = "";
    }

    public class DeviceManager
    {
        public AudioDevice ActiveAudioDevice = new AudioDevice();
    }

    public class LyncClient
    {
        static LyncClient client;

        public ClientState State = ClientState.SignedIn;
        public string Uri = "";
        public Self Self = new Self();
        public SignInConfiguration SignInConfiguration = new SignInConfiguration();
        public DeviceManager DeviceManager = new DeviceManager();
        public ConversationManager ConversationManager = new ConversationManager();

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
        public event EventHandler ClientDisconnected;

        public static LyncClient GetClient(bool sideBySide)
        {
            if (client != null)
            {
                return client;
            }
            string script = Environment.GetEnvironmentVariable("LYNC_STANDIN");
            if (script == null || !File.Exists(script))
            {
                throw new InvalidOperationException("Lync client is not running");
            }

            LyncClient newClient = new LyncClient();
            string[] lines = File.ReadAllLines(script);
            int i = 0;
            while (i < lines.Length && lines[i].Split(' ')[0] != "wait")
            {
                newClient.Play(lines[i]);
                i++;
            }
            string[] rest = lines[i..];
            Thread player = new Thread(() =>
            {
                foreach (string line in rest)
                {
                    newClient.Play(line);
                }
            });
            player.IsBackground = true;
            player.Start();
            client = newClient;
            return client;
        }

        void Play(string line)
        {
            string[] words = line.Split(' ');
            string Word(int n)
            {
                if (n >= words.Length)
                {
                    throw BadLine(line);
                }
                return words[n];
            }

            if (line.Trim() == "" || line.StartsWith("#"))
            {
                return;
            }
            switch (words[0])
            {
                case "user":
                    SignInConfiguration.UserName = Word(1);
                    break;
                case "uri":
                    Uri = Word(1);
                    break;
                case "self":
                    Self.Contact.Uri = Word(1);
                    break;
                case "device":
                    Word(1);
                    DeviceManager.ActiveAudioDevice.Name = string.Join(" ", words[1..]);
                    break;
                case "state":
                    State = Enum.Parse<ClientState>(Word(1));
                    StateChanged?.Invoke(this, new ClientStateChangedEventArgs());
                    break;
                case "disconnect":
                    ClientDisconnected?.Invoke(this, EventArgs.Empty);
                    break;
                case "conversation":
                    ConversationManager.Add(Word(1));
                    break;
                case "join":
                    ConversationManager.Find(Word(1)).Join(Word(2), string.Join(" ", words[3..]));
                    break;
                case "leave":
                    ConversationManager.Find(Word(1)).Leave(Word(2));
                    break;
                case "av":
                    ConversationManager.Find(Word(1)).Modalities[ModalityTypes.AudioVideo].SetState(Enum.Parse<ModalityState>(Word(2)));
                    break;
                case "terminate":
                    ConversationManager.Find(Word(1)).Terminate();
                    break;
                case "remove":
                    ConversationManager.Remove(Word(1));
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(Word(1)));
                    break;
                default:
                    throw BadLine(line);
            }
        }

        static FormatException BadLine(string line)
        {
            return new FormatException("bad line in the Lync stand-in's script: " + line);
        }
    }
}
