using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RefuseCarryFriend.Example;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

// The game's singletons and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RefuseCarryFriend.Tests
{
    /// <summary>A fresh game with the plugin loaded by the example host; what it prints is collected.</summary>
    internal sealed class Session
    {
        private readonly StringWriter _out = new StringWriter();
        private int _read;
        public readonly Host Host;

        // Both optional mods are installed in the test process; CarryFriend's behaviour runs only when named.
        static Session()
        {
            Assembly.Load("CarryFriend");
            Assembly.Load("MenuLib");
        }

        public Session(params string[] mods)
        {
            Console.SetOut(_out);
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Engine.Behaviours.Clear();
            Input.Down.Clear();
            Input.Held.Clear();
            PhotonNetwork.NetworkingClient = new LoadBalancingClient();
            PhotonNetwork.CurrentRoom = null;
            PlayerAvatar.instance = null;
            PlayerController.instance = null;
            GameDirector.instance = null;
            SemiFunc.menuLevel = false;
            LocalizationSettings.SelectedLocale = null;
            new Harmony(RefuseCarryPlugin.Guid).UnpatchAll(RefuseCarryPlugin.Guid);
            Host = new Host(mods);
            // The game has run a while before anyone can be carried.
            Host.Run("wait 1");
        }

        /// <summary>A fresh game in a room: me (Alice, view 11) with Bob (12) and Carol (13).</summary>
        public static Session InRoom(params string[] mods)
        {
            var s = new Session(mods);
            s.Run("join 1 11 Alice", "player 2 12 Bob", "player 3 13 Carol");
            return s;
        }

        /// <summary>Runs host commands and returns what was printed since the last call.</summary>
        public string Run(params string[] commands)
        {
            foreach (string c in commands) Host.Run(c);
            string all = _out.ToString(), seen = all.Substring(_read);
            _read = all.Length;
            return seen;
        }
    }
}
