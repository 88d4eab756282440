/*
 * Unit tests for KeyLock, the ship's keypad lock, run with no host. They cover a grant on the
 * right code, a per-player count of wrong codes that trips the trap on the third and locks that
 * player out, the owner's access and sealing, settings before and after the first call, players
 * leaving, and which controls the lock blocks. Times are passed in as seconds, so lockouts are
 * checked without waiting.
 */
using Xunit;

namespace StationShip.Tests
{
    public class KeyLockTests
    {
        /// <summary>
        /// Owner is player 0; Settings gives code 4711, locked, whether the owner needs the code,
        /// and the trap mode.
        /// </summary>
        private static KeyLock Locked(bool ownerNeedsCode = false, ShockMode trap = ShockMode.Hurt)
        {
            var k = new KeyLock { Owner = 0 };
            k.Settings("4711", true, ownerNeedsCode, trap);
            return k;
        }

        [Fact]
        public void RightCode_LetsAPlayerIn()
        {
            KeyLock k = Locked();
            Assert.False(k.Has(2));
            Assert.Equal(KeyResult.Granted, k.Check(2, "4711", 0f));
            Assert.True(k.Has(2));
            // A player already let in gets AlreadyIn rather than a second grant.
            Assert.Equal(KeyResult.AlreadyIn, k.Check(2, "4711", 1f));
            Assert.False(k.Has(3));
        }

        [Fact]
        public void ThirdWrongCode_TripsTheTrap_AndLocksOutForThirtySeconds()
        {
            KeyLock k = Locked(trap: ShockMode.Lethal);
            Assert.Equal(KeyResult.Wrong, k.Check(2, "0000", 0f));
            Assert.Equal(2, k.TriesLeft(2));
            Assert.Equal(KeyResult.Wrong, k.Check(2, "12", 1f));
            Assert.Equal(1, k.TriesLeft(2));
            // The third wrong code trips the trap, resets tries to 3 and starts a LockoutSecs
            // lockout from time 2.
            Assert.Equal(KeyResult.Tripped, k.Check(2, "9999", 2f));
            Assert.Equal(ShockMode.Lethal, k.Trap);
            Assert.Equal(3, k.TriesLeft(2));
            Assert.Equal(KeyLock.LockoutSecs, k.LockedOutFor(2, 2f), 3);

            // Locked out: even the right code gets no answer, and another player is not affected.
            Assert.Equal(KeyResult.LockedOut, k.Check(2, "4711", 31.9f));
            Assert.False(k.Has(2));
            Assert.Equal(KeyResult.Granted, k.Check(3, "4711", 10f));
            Assert.Equal(KeyResult.Granted, k.Check(2, "4711", 32f));
        }

        [Fact]
        public void RightCode_ClearsTheWrongCount()
        {
            KeyLock k = Locked();
            k.Check(2, "0000", 0f);
            k.Check(2, "0001", 0f);
            Assert.Equal(KeyResult.Granted, k.Check(2, "4711", 0f));
            // A grant resets tries to MaxFails, so the next wrong code is only Wrong.
            Assert.Equal(KeyLock.MaxFails, k.TriesLeft(2));
            Assert.Equal(KeyResult.Wrong, k.Check(2, "0002", 0f));
        }

        [Fact]
        public void Owner_GetsInWithoutTheCode_UnlessItIsAskedOrTheShipIsSealed()
        {
            Assert.True(Locked().Has(0));
            Assert.False(Locked(ownerNeedsCode: true).Has(0));

            KeyLock k = Locked();
            k.Check(2, "4711", 0f);
            k.Lock();                                       // a manual lock seals and empties the list
            Assert.False(k.Has(0));
            Assert.False(k.Has(2));
            // After sealing, even the owner gets in only with the code.
            Assert.Equal(KeyResult.Granted, k.Check(0, "4711", 0f));
            Assert.True(k.Has(0));
            k.Unlock();
            // Unlock lets anyone in, player 5 included.
            Assert.True(k.Has(5));

            var noOwner = new KeyLock();
            noOwner.Settings("4711", true, false);
            Assert.False(noOwner.Has(-1));                  // no owner is set: -1 is nobody
            Assert.False(KeyLock.Allowed(true, 0, false, noOwner.Access, 300));
        }

        [Fact]
        public void Settings_BeforeAndAfterTheFirst()
        {
            var k = new KeyLock { Owner = 0 };
            // Before the first Settings every check answers NotReady.
            Assert.Equal(KeyResult.NotReady, k.Check(2, "1234", 0f));
            k.Settings("12a4", true, false);                // not four digits: the code is 1234
            Assert.Equal(KeyResult.Granted, k.Check(2, "1234", 0f));

            // Later settings change the code and options, but keep the lock and the access list.
            k.Settings("5555", false, true, ShockMode.Stun);
            Assert.True(k.Locked);
            Assert.True(k.Has(2));
            Assert.False(k.Has(0));
            Assert.Equal(KeyResult.Granted, k.Check(3, "5555", 0f));
            // These options leave Flags at 1 | 2 | 4, that is 7.
            Assert.Equal(1u | 2u | 4u, k.Flags);
        }

        [Fact]
        public void PlayerWhoLeft_LosesAccessAndLockout()
        {
            KeyLock k = Locked();
            k.Check(2, "4711", 0f);
            for (int i = 0; i < KeyLock.MaxFails; i++) k.Check(3, "0", 0f);
            k.Left(2);
            k.Left(3);
            Assert.False(k.Has(2));
            // Left also clears player 3's lockout, so LockedOutFor gives 0.
            Assert.Equal(0f, k.LockedOutFor(3, 1f));
        }

        [Fact]
        public void LockedControls_AreTheListedOnes_AndTheDoorOnlyFromOutside()
        {
            // The second argument marks a press from outside, and the door button is blocked only
            // then.
            Assert.True(KeyLock.LockedButton("Knob_SPEED_2", false));
            Assert.False(KeyLock.LockedButton("Btn_LIGHTS", false));
            Assert.True(KeyLock.LockedButton("Btn_OPEN/CLOSE", true));
            Assert.False(KeyLock.LockedButton("Btn_OPEN/CLOSE", false));
            // A null send is not blocked.
            Assert.False(KeyLock.LockedSend(null));
        }
    }
}
