/*
 * Tests the carry protocol and breaking free without CarryFriend's behaviour. Each test feeds
 * command lines to a Session and checks the printed sends and screen lines. View 11 is the local
 * avatar and view 12 is Bob's (actor 2). Event 188 carries the carrier view, the target view, a
 * third item and then 1 for carry or 2 for drop. Event 189 carries RCF1 and then the refusal flag
 * or a blocked notice.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace RefuseCarryFriend.Tests
{
    /// <summary>The carry protocol and breaking free, without CarryFriend's behaviour.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// The screen while the local avatar is carried, with refusal off.
        /// </summary>
        private const string Hint = "screen: Press SPACE to break free | F1: allow / refuse being carried (now: ALLOWED)";
        private const string Empty = "screen: (empty)";
        /// <summary>
        /// Bob (actor 2, view 12) carries the local view 11.
        /// </summary>
        private const string Carry = "event 2 188 12,11,1,1";
        /// <summary>
        /// The drop that the local client sends to break free from Bob.
        /// </summary>
        private const string Drop = "sent 188 Others: 12,11,1,2";

        [Fact]
        public void Refuse_key_toggles_refusal_anywhere_with_a_toast_and_tells_the_room()
        {
            var s = new Session();
            string o = s.Run("level menu", "press F1");
            Assert.Contains("screen: Refusing carry", o);
            // Outside a room nothing is sent; the toast lasts about 3 s.
            Assert.DoesNotContain("sent", o);
            Assert.DoesNotContain(Empty, s.Run("wait 2.8"));
            Assert.Contains(Empty, s.Run("wait 0.3"));
            // Setting the config entry acts like the key: after a join it announces RCF1,0 and
            // shows the toast.
            o = s.Run("level game", "join 1 11 Alice", "set Refuse Being Carried = false");
            Assert.Contains("sent 189 Others: RCF1,0", o);
            Assert.Contains("screen: Allowing carry", o);
        }

        [Fact]
        public void A_carry_of_me_shows_the_hint_until_my_carrier_drops_me()
        {
            var s = Session.InRoom();
            Assert.Contains(Hint, s.Run(Carry));
            // Another carrier's drop, a drop of someone else and a short payload change nothing.
            Assert.DoesNotContain("screen:", s.Run("event 3 188 13,11,1,2", "event 2 188 12,13,1,2", "event 2 188 12,11,2"));
            Assert.Contains(Empty, s.Run("event 2 188 12,11,1,2"));
        }

        [Fact]
        public void Carrier_is_cleared_by_carrier_zero_leaving_a_new_client_and_after_4_s_standing()
        {
            var s = Session.InRoom();
            s.Run(Carry);
            // A drop whose carrier view is 0 also clears the carrier.
            Assert.Contains(Empty, s.Run("event 2 188 0,11,1,2"));
            s.Run(Carry);
            Assert.Contains(Empty, s.Run("leave"));
            s = Session.InRoom();
            s.Run(Carry);
            LoadBalancingClient old = PhotonNetwork.NetworkingClient;
            // A new client clears the carrier on the next frame and is the only one still heard.
            PhotonNetwork.NetworkingClient = new LoadBalancingClient();
            Assert.Contains(Empty, s.Run("wait 0.1"));
            // The old client's events are no longer heard, the new one's are.
            old.OnEvent(new EventData { Code = 188, Sender = 2, CustomData = new object[] { 12, 11, 1, 1 } });
            Assert.DoesNotContain("screen:", s.Run("wait 0.1"));
            Assert.Contains(Hint, s.Run(Carry));
            // While tumbled the hint stays past 4 s; once the avatar stands it clears on the next
            // frame.
            Assert.DoesNotContain(Empty, s.Run("tumble", "wait 4.5"));
            PlayerAvatar.instance.GetComponent<PlayerTumble>().TumbleRequest(false, false);
            Assert.Contains(Empty, s.Run("wait 0.1"));
            s.Run(Carry);
            Assert.DoesNotContain(Empty, s.Run("wait 3.8"));
            // Standing, the hint clears between 3.8 s and 4.1 s after the carry.
            Assert.Contains(Empty, s.Run("wait 0.3"));
        }

        [Fact]
        public void Escape_key_breaks_free_tells_the_carrier_and_restores_the_controller()
        {
            var s = Session.InRoom();
            s.Run("set Escape Key = G", Carry, "tumble");
            PlayerController pc = PlayerController.instance;
            pc.tumbleInputDisableTimer = 3f;
            pc.enabled = false;
            pc.Crouching = true;
            string o = s.Run("press G");
            Assert.Contains(Drop, o);
            Assert.Contains("the local avatar stands up", o);
            Assert.Contains(Empty, o);
            // Breaking free zeroes the tumble input timer, re-enables the controller and clears
            // crouching.
            Assert.Equal((0f, true, false), (pc.tumbleInputDisableTimer, pc.enabled, pc.Crouching));
        }

        [Fact]
        public void Jump_breaks_free_too_but_not_twice_within_0_2_s()
        {
            var s = Session.InRoom();
            // Space breaks free even though the escape key is G.
            Assert.Contains(Drop, s.Run("set Escape Key = G", Carry, "press Space"));
            // Jump comes in the frame after the next carry, 0.1 s after the break-free.
            Input.Down.Add(KeyCode.Space);
            Assert.DoesNotContain("sent", s.Run(Carry));
            // Once 0.2 s have passed, a jump breaks free again.
            Assert.Contains(Drop, s.Run("wait 0.1", "press Space"));
        }

        [Fact]
        public void Stand_up_is_asked_again_every_0_25_s_inside_the_retry_window_only()
        {
            var s = Session.InRoom();
            s.Run(Carry, "tumble", "press Space");
            // After breaking free, a new tumble gets a stand-up request, a repeat within 0.25 s
            // does not, and one 0.2 s later does.
            Assert.Contains("stands up", s.Run("tumble"));
            Assert.DoesNotContain("stands up", s.Run("tumble"));
            Assert.Contains("stands up", s.Run("wait 0.2"));
            // Once the 2.5 s retry window is over, no stand-up is asked.
            Assert.DoesNotContain("stands up", s.Run("wait 2.5", "tumble", "wait 1"));
        }

        [Fact]
        public void While_refusing_a_carry_of_me_breaks_free_at_once()
        {
            var s = Session.InRoom();
            // With refusal on, an incoming carry is dropped at once.
            string o = s.Run("press F1", "tumble", Carry);
            Assert.Contains(Drop, o);
            Assert.Contains("stands up", o);
            // Turning refusal on while carried breaks free too.
            s.Run("wait 0.3", "press F1", Carry, "tumble");
            o = s.Run("press F1");
            Assert.Contains(Drop, o);
            Assert.Contains("stands up", o);
        }

        [Fact]
        public void A_refusing_player_announces_on_joining_every_2_5_s_and_for_a_new_view()
        {
            var s = new Session();
            s.Run("press F1", "wait 3");
            Assert.Contains("sent 189 Others: RCF1,1", s.Run("join 1 11 Alice"));
            Assert.DoesNotContain("sent", s.Run("wait 2.3"));
            Assert.Contains("sent 189 Others: RCF1,1", s.Run("wait 0.3"));
            // A join with a new view ID for the same actor announces again at once.
            Assert.Contains("sent 189 Others: RCF1,1", s.Run("join 1 21 Alice"));
            Assert.Contains("sent 189 Others: RCF1,0", s.Run("press F1"));
            // Allowing announces RCF1,0 once, and after that nothing repeats.
            Assert.DoesNotContain("sent", s.Run("wait 3"));
        }

        [Fact]
        public void A_blocked_notice_tells_the_carrier_and_the_target_and_no_one_else()
        {
            var s = Session.InRoom();
            // A notice whose carrier view is 11 names the refusing target; the waits let each
            // toast expire.
            Assert.Contains("screen: Bob refuses to be carried", s.Run("event 2 189 RCF1,12,11,2", "wait 3"));
            Assert.Contains("screen: Carol tried to carry you — refused", s.Run("event 2 189 RCF1,11,13,2", "wait 3"));
            // A notice naming neither local view shows nothing.
            Assert.DoesNotContain("screen:", s.Run("event 2 189 RCF1,12,13,2"));
            // An unknown target view gives a generic text, and so does an unknown carrier view.
            Assert.Contains("screen: They refuse to be carried", s.Run("event 2 189 RCF1,99,11,2", "wait 3"));
            Assert.Contains("screen: Carry request refused", s.Run("event 2 189 RCF1,11,98,2"));
        }
    }
}
