// Stand-in for Photon PUN 2 (namespaces Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): views found by
// ViewID, ownership against the local client, and a plain room server that keeps the events this client raises
// and lets the host hand in events from other clients.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;

        public static SendOptions SendReliable { get { return new SendOptions { Reliability = true }; } }
    }

    /// <summary>An event as it arrives from the room: its code, its payload and the actor that sent it.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    /// <summary>A client in the room.</summary>
    public class Player
    {
        public Player(int actorNumber, string nickName = "")
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; private set; }
        public string NickName { get; set; }
    }

    public enum ReceiverGroup
    {
        Others,
        All
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public interface IOnEventCallback
    {
        void OnEvent(ExitGames.Client.Photon.EventData photonEvent);
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public static class PhotonNetwork
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static readonly List<object> Targets = new List<object>();

        /// <summary>Every event this client raised, in order (the host reads and clears it).</summary>
        public static readonly List<EventData> SentEvents = new List<EventData>();

        public static bool OfflineMode { get; set; }
        public static bool InRoom { get; set; }
        public static Photon.Realtime.Player LocalPlayer { get; set; } = new Photon.Realtime.Player(1);

        /// <summary>Room time in seconds; the stand-in room runs on the engine clock.</summary>
        public static double Time { get { return UnityEngine.Time.time; } }

        public static PhotonView GetPhotonView(int viewID)
        {
            PhotonView view;
            return Views.TryGetValue(viewID, out view) && view ? view : null;
        }

        internal static void MoveView(PhotonView view, int oldID, int newID)
        {
            PhotonView current;
            if (oldID > 0 && Views.TryGetValue(oldID, out current) && current == view) Views.Remove(oldID);
            if (newID > 0) Views[newID] = view;
        }

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            Targets.Remove(target);
        }

        /// <summary>Sends only while in a room; the event is kept in SentEvents, and with ReceiverGroup.All this client gets it too.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            EventData sent = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            SentEvents.Add(sent);
            if (raiseEventOptions != null && raiseEventOptions.Receivers == ReceiverGroup.All) ReceiveEvent(sent);
            return true;
        }

        /// <summary>Host side: delivers an event from another client to every callback target.</summary>
        public static void ReceiveEvent(EventData photonEvent)
        {
            foreach (object target in Targets.ToArray())
            {
                IOnEventCallback callback = target as IOnEventCallback;
                if (callback != null) callback.OnEvent(photonEvent);
            }
        }
    }

    /// <summary>Networked identity of an object. It registers under a fresh ViewID on Awake; setting ViewID moves it.</summary>
    public class PhotonView : MonoBehaviour
    {
        private static int lastViewID;
        private int viewID;

        public Photon.Realtime.Player Owner { get; set; }

        public int ViewID
        {
            get { return viewID; }
            set
            {
                PhotonNetwork.MoveView(this, viewID, value);
                viewID = value;
            }
        }

        public int OwnerActorNr { get { return Owner != null ? Owner.ActorNumber : 0; } }

        public bool IsMine { get { return PhotonNetwork.OfflineMode || (Owner != null && Owner.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber); } }

        private void Awake()
        {
            if (Owner == null) Owner = PhotonNetwork.LocalPlayer;
            ViewID = ++lastViewID;
        }

        private void OnDestroy()
        {
            PhotonNetwork.MoveView(this, viewID, 0);
        }
    }
}
