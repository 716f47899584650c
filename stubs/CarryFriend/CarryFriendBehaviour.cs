// Stand-in for the optional CarryFriend mod: its carry protocol (event 188, payload {carrierViewId,
// targetViewId, targetType 1 = player, action 1 = carry / 2 = drop}) and the three methods the plugin patches.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Elrotia_CarryFriend
{
    [BepInPlugin("elrotia.carryfriend", "CarryFriend", "1.0.0")]
    public class CarryFriendBehaviour : BaseUnityPlugin
    {
        private const byte CarryEventCode = 188;
        private const int TargetTypePlayer = 1;
        private const int ActionCarry = 1;

        private bool _isRKeyHold;

        private void Awake()
        {
            PhotonNetwork.NetworkingClient.EventReceived += data =>
            {
                if (data.Code != CarryEventCode || !(data.CustomData is object[] p) || p.Length < 4) return;
                HandleCarryAction(Convert.ToInt32(p[0]), Convert.ToInt32(p[1]), Convert.ToInt32(p[2]), Convert.ToInt32(p[3]));
            };
        }

        private void Update()
        {
            _isRKeyHold = Input.GetKey(KeyCode.R);
        }

        // The local player's carry key aimed at another player: with R held the other carries me.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteCarryEvent(PlayerAvatar local, int otherViewId, int action)
        {
            int localViewId = local.photonView.ViewID;
            if (_isRKeyHold) ProcessCarryTransfer(otherViewId, localViewId, action);
            else ProcessCarryTransfer(localViewId, otherViewId, action);
        }

        // Tells the others and applies it here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessCarryTransfer(int carrierViewId, int targetViewId, int action)
        {
            object[] payload = { carrierViewId, targetViewId, TargetTypePlayer, action };
            PhotonNetwork.RaiseEvent(CarryEventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            HandleCarryAction(carrierViewId, targetViewId, TargetTypePlayer, action);
        }

        // A carried local player tumbles; a dropped one stands up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCarryAction(int carrierViewId, int targetViewId, int targetType, int action)
        {
            if (targetType != TargetTypePlayer) return;
            Logger.LogInfo("view " + carrierViewId + (action == ActionCarry ? " carries" : " drops") + " view " + targetViewId);
            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null || local.photonView.ViewID != targetViewId) return;
            local.GetComponent<PlayerTumble>().TumbleRequest(action == ActionCarry, false);
        }
    }
}
