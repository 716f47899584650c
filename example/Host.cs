/*
 * Drives the plugin from text commands. The constructor puts the chosen mods on one manager object
 * and then adds the plugin to it, so the plugin's Awake runs with CarryFriend's behaviour already
 * in place. Run splits a command line and hands it to Do. On an unknown or failing command it
 * prints the usage, and then it runs one 0.1 s frame. Frame prints the room events sent since the
 * last frame, and the screen whenever it changes. The commands share static game state (room,
 * GameDirector, local avatar and controller, input keys), so a join must come before any command
 * that reads the room or the local avatar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace RefuseCarryFriend.Example
{
    /// <summary>
    /// Does the loader's and the game's part: loads the named optional mods, adds the plugin to the
    /// manager object, then turns each command into what the game would do and runs a frame.
    /// </summary>
    public sealed class Host
    {
        public const string Usage = "usage: join|player <actor> <viewId> <nick>, left <actor>, leave, press <KeyCode>, tumble, "
            + "event <actor> <code> <items>, set <key> = <value>, locale [code], level menu|game, carry <viewId> [R], drop <viewId>, "
            + "menu <kind> <text>, labels, closemenu, wait <seconds>";

        /// <summary>
        /// Public so callers can reach the plugin's Config entries.
        /// </summary>
        public readonly RefuseCarryPlugin Plugin;
        /// <summary>
        /// Null unless CarryFriend was loaded; carry and drop then throw, and Run reports the
        /// error.
        /// </summary>
        private readonly Component _carryFriend;
        /// <summary>
        /// MenuAPI is only a type found by name; its factories are static, so they are invoked with
        /// a null target.
        /// </summary>
        private readonly Type _menuApi;
        /// <summary>
        /// Labels made by the menu command, kept so that labels can print their current text after
        /// the plugin retexts them, and closemenu can destroy them.
        /// </summary>
        private readonly List<TextMeshProUGUI> _menu = new List<TextMeshProUGUI>();
        /// <summary>
        /// Index into PhotonNetwork.Sent of the first event not yet printed.
        /// </summary>
        private int _sent;
        /// <summary>
        /// Last screen printed; it starts as "(empty)" so that an empty first frame prints nothing.
        /// </summary>
        private string _screen = "(empty)";

        public Host(params string[] mods)
        {
            var manager = new GameObject("BepInEx_Manager");
            // CarryFriend goes first: the plugin soft-depends on it.
            foreach (string mod in mods.OrderBy(m => m != "CarryFriend"))
            {
                if (mod == "CarryFriend")
                    _carryFriend = manager.AddComponent(Assembly.Load(mod).GetType("Elrotia_CarryFriend.CarryFriendBehaviour"));
                else if (mod == "MenuLib")
                    _menuApi = Assembly.Load(mod).GetType("MenuLib.MenuAPI");
                else
                    Console.WriteLine("unknown mod " + mod + ": CarryFriend or MenuLib");
            }
            // AddComponent calls Awake at once, so the plugin's start-up happens here, after the
            // mods.
            Plugin = manager.AddComponent<RefuseCarryPlugin>();
            // Events already in Sent when the host starts, including those from its own load, are
            // never printed.
            _sent = PhotonNetwork.Sent.Count;
        }

        public void Run(string line)
        {
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank line does nothing, not even a frame.
            if (a.Length == 0) return;
            try
            {
                if (a[0] == "wait")
                {
                    // Each frame is 0.1 s, so "wait 2.5" runs 25 frames and "wait 0.3" runs 3.
                    // Wait returns before the frame at the end of Run, so it adds no extra frame.
                    // The invariant culture makes "2.5" parse under any locale.
                    for (int n = (int)Math.Round(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) / 0.1f); n > 0; n--) Frame();
                    return;
                }
                // Do returns false for an unknown word, and also for a level other than menu or
                // game.
                if (!Do(a, line)) Console.WriteLine("unknown command: " + line + "\n" + Usage);
            }
            catch (Exception e)
            {
                // A missing or malformed argument, or a command the game's state does not allow yet.
                Console.WriteLine("cannot run " + line + ": " + (e.InnerException ?? e).Message + "\n" + Usage);
            }
            // Every command, including a failed one, is followed by one frame, so its effects
            // appear in the same output.
            Frame();
        }

        private bool Do(string[] a, string line)
        {
            switch (a[0])
            {
                case "join":
                case "player":
                    var player = new Player { ActorNumber = int.Parse(a[1]), NickName = a[3] };
                    int viewId = int.Parse(a[2]);
                    // Join starts a fresh room and GameDirector; player needs an earlier join, or
                    // it throws on the null room.
                    if (a[0] == "join")
                    {
                        PhotonNetwork.CurrentRoom = new Room();
                        GameDirector.instance = new GameDirector();
                    }
                    // Players are keyed by actor number, so repeating an actor replaces the
                    // earlier entry.
                    PhotonNetwork.CurrentRoom.Players[player.ActorNumber] = player;
                    // The avatar's view and tumble go on its object first; its Awake picks them up.
                    var go = new GameObject(player.NickName);
                    PhotonView pv = go.AddComponent<PhotonView>();
                    pv.ViewID = viewId;
                    pv.Owner = player;
                    go.AddComponent<PlayerTumble>();
                    PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
                    GameDirector.instance.PlayerList.Add(avatar);
                    // Player adds only a remote avatar; only join sets the local avatar and
                    // controller.
                    if (a[0] == "player") return true;
                    PlayerAvatar.instance = avatar;
                    PlayerController.instance = go.AddComponent<PlayerController>();
                    return true;
                case "left":
                    int actor = int.Parse(a[1]);
                    PhotonNetwork.CurrentRoom.Players.Remove(actor);
                    // Removes every avatar whose view is owned by the leaving actor; an unknown
                    // actor removes nothing.
                    Despawn(p => p.photonView.OwnerActorNr == actor);
                    return true;
                case "leave":
                    // GameDirector.instance is kept; only its avatars are removed.
                    PhotonNetwork.CurrentRoom = null;
                    Despawn(p => true);
                    PlayerAvatar.instance = null;
                    PlayerController.instance = null;
                    return true;
                case "press":
                    // The key name is case-insensitive. Engine.Frame clears Down after one frame,
                    // so this is a single-frame press.
                    Input.Down.Add((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true));
                    return true;
                case "tumble":
                    PlayerAvatar.instance.GetComponent<PlayerTumble>().TumbleRequest(true, false);
                    return true;
                case "event":
                    // Items are split on commas; numbers become ints and anything else stays text,
                    // so "RCF1,1" gives {"RCF1", 1}.
                    object[] items = a[3].Split(',').Select(s => int.TryParse(s, out int n) ? (object)n : s).ToArray();
                    // Raised through the current NetworkingClient, so a replaced client's handlers
                    // are not reached.
                    PhotonNetwork.NetworkingClient.OnEvent(new EventData { Sender = int.Parse(a[1]), Code = byte.Parse(a[2]), CustomData = items });
                    return true;
                case "set":
                    int eq = line.IndexOf('=');
                    // The key is the trimmed text between "set" and "=", and the value is
                    // everything after "=": "set Refuse Key = F1" gives "Refuse Key" and " F1".
                    // Without "=", Substring throws; an unknown key gives null and the call
                    // throws; Run reports both.
                    Plugin.Config[line.Substring(3, eq - 3).Trim()].SetSerializedValue(line.Substring(eq + 1));
                    return true;
                case "locale":
                    // "locale" with no code clears the game's locale.
                    LocalizationSettings.SelectedLocale = a.Length > 1 ? new Locale(a[1]) : null;
                    return true;
                case "level":
                    if (a[1] != "menu" && a[1] != "game") return false;
                    SemiFunc.menuLevel = a[1] == "menu";
                    return true;
                case "carry":
                case "drop":
                    int view = int.Parse(a[1]);
                    if (_carryFriend == null) throw new InvalidOperationException("CarryFriend is not loaded");
                    // R is held for one frame, so CarryFriend's Update sees it before the carry key.
                    if (a.Length > 2 && a[2] == "R") { Input.Held.Add(KeyCode.R); Frame(); }
                    // ExecuteCarryEvent gets the local avatar, the target view and 1 for carry or
                    // 2 for drop.
                    _carryFriend.GetType().GetMethod("ExecuteCarryEvent").Invoke(_carryFriend,
                        new object[] { PlayerAvatar.instance, view, a[0] == "carry" ? 1 : 2 });
                    // Removed even when it was never added, so R never stays held after a
                    // successful call.
                    Input.Held.Remove(KeyCode.R);
                    return true;
                case "menu":
                    if (_menuApi == null) throw new InvalidOperationException("MenuLib is not loaded");
                    // Text is the rest of the line after the kind word, inner spaces kept: "menu
                    // Label Refuse Key" gives "Refuse Key".
                    string text = line.Substring(line.IndexOf(a[1]) + a[1].Length).Trim();
                    // "PopupPage" calls CreateREPOPopupPage; an unknown kind finds no method and
                    // the call throws.
                    object element = _menuApi.GetMethod("CreateREPO" + a[1]).Invoke(null, new object[] { text });
                    // Elements carry labelTMP and popup pages carry headerTMP.
                    var tmp = (TextMeshProUGUI)(element.GetType().GetField("labelTMP") ?? element.GetType().GetField("headerTMP")).GetValue(element);
                    _menu.Add(tmp);
                    // Printed after creation, so any text the plugin set during creation shows
                    // here.
                    Console.WriteLine("menu: " + tmp.text);
                    return true;
                case "labels":
                    Console.WriteLine("labels: " + string.Join(" | ", _menu.Select(t => t.text)));
                    return true;
                case "closemenu":
                    // Destroyed labels compare equal to null, so later retexting can tell that
                    // they are gone.
                    _menu.ForEach(UnityEngine.Object.Destroy);
                    _menu.Clear();
                    return true;
            }
            return false;
        }

        private static void Despawn(Predicate<PlayerAvatar> which)
        {
            // ToList takes a snapshot, because removing from PlayerList while enumerating it would
            // throw.
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList.Where(p => which(p)).ToList())
            {
                UnityEngine.Object.Destroy(p.gameObject);
                GameDirector.instance.PlayerList.Remove(p);
            }
        }

        /// <summary>Runs one 0.1 s frame and prints what the room was sent and what the screen shows.</summary>
        public void Frame()
        {
            Engine.Frame(0.1f);
            // Prints only the events added since the last frame, and advances _sent past them.
            for (; _sent < PhotonNetwork.Sent.Count; _sent++)
            {
                var e = PhotonNetwork.Sent[_sent];
                Console.WriteLine("sent " + e.Code + " " + e.Receivers + ": " + string.Join(",", (object[])e.Content));
            }
            // Duplicate labels are printed once; the screen line appears only when its text
            // changes.
            string screen = GUI.Drawn.Count == 0 ? "(empty)" : string.Join(" | ", GUI.Drawn.Distinct());
            if (screen != _screen) Console.WriteLine("screen: " + (_screen = screen));
        }
    }
}
