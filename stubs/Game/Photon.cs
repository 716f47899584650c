// Stand-in for Photon PUN and its server: rooms and players, the client's event hook, and RaiseEvent
// handing each event to the stand-in server, which keeps what the room was sent.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>The server delivers another client's event.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }

    public class Player
    {
        public int ActorNumber;
        public string NickName;
    }

    public class Room
    {
        /// <summary>Players in the room by actor number.</summary>
        public Dictionary<int, Player> Players = new Dictionary<int, Player>();
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Replaced on a reconnect.</summary>
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        /// <summary>Null outside a room.</summary>
        public static Room CurrentRoom;

        /// <summary>What the stand-in server was sent, in order.</summary>
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> Sent =
            new List<(byte Code, object Content, ReceiverGroup Receivers)>();

        public static bool InRoom => CurrentRoom != null;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        public int OwnerActorNr => Owner.ActorNumber;
    }
}
