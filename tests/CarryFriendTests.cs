/*
 * Tests that refusals announced with event 189 and the magic RCF1 block carries through
 * CarryFriend's behaviour. Each test scripts a Session with the CarryFriend assembly loaded and
 * checks the printed output. In these scripts view 11 is the local avatar and view 12 is Bob's,
 * owned by actor 2. Carries appear as sent event 188 and refusal notices as sent event 189.
 */
using System.Linq;
using Elrotia_CarryFriend;
using UnityEngine;
using Xunit;

namespace RefuseCarryFriend.Tests
{
    /// <summary>Others' refusal and the CarryFriend intercepts, with CarryFriend's behaviour running.</summary>
    public class CarryFriendTests
    {
        /// <summary>
        /// The carry that the local view 11 sends for view 12.
        /// </summary>
        private const string MyCarryOfBob = "sent 188 Others: 11,12,1,1";

        [Fact]
        public void A_player_who_announced_refusal_cannot_be_carried_until_they_allow()
        {
            var s = Session.InRoom("CarryFriend");
            // "RCF1,1" from actor 2 marks Bob as refusing, and "RCF1,0" allows him again.
            Assert.DoesNotContain(MyCarryOfBob, s.Run("event 2 189 RCF1,1", "carry 12"));
            Assert.Contains(MyCarryOfBob, s.Run("event 2 189 RCF1,0", "carry 12"));
        }

        [Fact]
        public void Refusal_with_another_magic_or_no_actor_is_ignored_and_leavers_and_old_rooms_are_forgotten()
        {
            var s = Session.InRoom("CarryFriend");
            // The actor-0 player and a magic other than RCF1 both fail to register a refusal.
            s.Run("player 0 14 Scene", "event 3 189 XXX,1", "event 0 189 RCF1,1");
            Assert.Contains("sent 188 Others: 11,13,1,1", s.Run("carry 13"));
            Assert.Contains("sent 188 Others: 11,14,1,1", s.Run("carry 14"));
            // A refusal is dropped when its actor leaves, so Bob is carriable again after he
            // rejoins.
            s.Run("event 2 189 RCF1,1", "left 2", "wait 5", "player 2 12 Bob");
            Assert.Contains(MyCarryOfBob, s.Run("carry 12"));
            // Leaving the room forgets all refusals.
            s.Run("event 2 189 RCF1,1", "leave", "join 1 11 Alice", "player 2 12 Bob");
            Assert.Contains(MyCarryOfBob, s.Run("carry 12"));
        }

        [Fact]
        public void My_carry_of_a_refusing_player_is_blocked_with_a_notice_at_most_every_0_75_s()
        {
            var s = Session.InRoom("CarryFriend");
            string o = s.Run("event 2 189 RCF1,1", "carry 12");
            Assert.DoesNotContain("sent 188", o);
            Assert.Contains("screen: Bob refuses to be carried", o);
            // The notice names the target view, then the carrier view, then 2.
            Assert.Contains("sent 189 Others: RCF1,12,11,2", o);
            // A second try inside 0.75 s sends nothing at all.
            Assert.DoesNotContain("sent", s.Run("carry 12"));
            // Called on its own, the transfer is blocked too, and the notice goes out again later.
            s.Run("wait 1");
            Engine.Behaviours.OfType<CarryFriendBehaviour>().Single().ProcessCarryTransfer(11, 12, 1);
            o = s.Run("wait 0.1");
            Assert.DoesNotContain("sent 188", o);
            Assert.Contains("sent 189 Others: RCF1,12,11,2", o);
            // Drops are never blocked.
            Assert.Contains("sent 188 Others: 11,12,1,2", s.Run("drop 12"));
        }

        [Fact]
        public void Being_carried_with_R_held_while_refusing_is_blocked_with_a_local_toast_only()
        {
            var s = Session.InRoom("CarryFriend");
            // F1 turns the local refusal on; the wait lets its toast expire before the carry.
            s.Run("press F1", "wait 3");
            string o = s.Run("carry 12 R");
            Assert.Contains("screen: You are refusing to be carried", o);
            Assert.DoesNotContain("sent", o);
            Assert.DoesNotContain("falls over", o);
        }

        [Fact]
        public void An_incoming_carry_is_blocked_for_the_refusing_target_who_breaks_free_and_silently_for_a_bystander()
        {
            var s = Session.InRoom("CarryFriend");
            s.Run("press F1", "wait 0.3");
            string o = s.Run("event 2 188 12,11,1,1");
            // The carry is not applied; the target sends a drop instead and shows a toast.
            Assert.DoesNotContain("carries view 11", o);
            Assert.Contains("sent 188 Others: 12,11,1,2", o);
            Assert.Contains("Bob tried to carry you — refused", o);
            s.Run("wait 3");
            o = s.Run("event 3 189 RCF1,1", "event 2 188 12,13,1,1");
            Assert.DoesNotContain("carries view 13", o);
            Assert.DoesNotContain("screen:", o);
            Assert.DoesNotContain("RCF1,13", o);
            // Even though actor 3 refuses and the carry is skipped locally, Bob's later drop of
            // view 13 still goes through.
            Assert.Contains("view 12 drops view 13", s.Run("event 2 188 12,13,1,2"));
        }
    }
}
