/*
 * Unit tests for the boot-time singletons and loot rolls, each building its object with
 * EngineTest's Make on a fresh engine. They cover the state manager's queued and refused
 * transitions, the input detector following the last device pressed, session experience carrying
 * into a level-up, the sector key written to PlayerPrefs, and loot table rolls.
 */
using System.Collections.Generic;
using BrasaVia.Core;
using BrasaVia.Enemys;
using BrasaVia.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>Rules of the boot singletons: state machine, input device, session progress; loot rolls.</summary>
    public class CoreTests : EngineTest
    {
        [Fact]
        public void StateManager_QueuesTransitionsMadeByAHandler_AndRefusesDockedToTransitioning()
        {
            var gsm = Make<GameStateManager>();
            var seen = new List<(State, State)>();
            // This handler starts a nested transition while LoadingSector is being announced. The
            // assertion below expects the second handler to see LoadingSector before
            // SpawningObjects, so the nested change must be queued until the current one finishes
            // rather than run at once.
            gsm.OnStateChanged += (from, to) => { if (to == State.LoadingSector) gsm.TransitionTo(State.SpawningObjects, "nested"); };
            gsm.OnStateChanged += (from, to) => seen.Add((from, to));
            gsm.TransitionTo(State.LoadingSector, "test");
            Assert.Equal(new[] { (State.Initializing, State.LoadingSector), (State.LoadingSector, State.SpawningObjects) }, seen);

            gsm.TransitionTo(State.Docked, "test");
            // Docked to Transitioning is refused: the call returns false and the state stays
            // Docked, but Docked to Playing is allowed.
            Assert.False(gsm.TransitionTo(State.Transitioning, "undock"));
            Assert.Equal(State.Docked, gsm.CurrentState);
            Assert.True(gsm.TransitionTo(State.Playing, "undock"));
        }

        [Fact]
        public void InputDeviceDetector_FollowsTheLastDeviceUsed()
        {
            var detector = Make<InputDeviceDetector>();
            var events = new List<InputDeviceDetector.InputDevice>();
            detector.onDeviceChanged.AddListener(events.Add);
            var pad = InputSystem.AddDevice<Gamepad>("DualShock4GamepadHID");
            EngineLoop.Step();
            pad.buttonSouth.Press();
            EngineLoop.Step();
            Assert.True(detector.IsGamepad());
            Assert.Equal("PlayStation", detector.GetGamepadName());

            Keyboard.current.wKey.Press();
            EngineLoop.Step();
            Assert.Equal(InputDeviceDetector.InputDevice.MouseKeyboard, detector.CurrentDevice);
            Assert.Equal(new[] { InputDeviceDetector.InputDevice.Gamepad, InputDeviceDetector.InputDevice.KeyboardMouse }, events);
        }

        [Fact]
        public void Session_AddExperience_CarriesOverflowIntoLevelUp_ButLoadingDoesNot()
        {
            var session = Make<GameSession>();
            var levelUps = new List<GameSession.LevelUpData>();
            var xp = new List<(long, long)>();
            // OnLevelUp and OnXPChanged are static, so these handlers would outlive this test; the
            // finally block removes them.
            GameSession.OnLevelUp += levelUps.Add;
            System.Action<long, long> onXp = (p, n) => xp.Add((p, n));
            GameSession.OnXPChanged += onXp;
            try
            {
                session.SetLevel(3);
                // Loading sets total 1000 and progress 80 of 100 directly and must raise no
                // level-up.
                session.SetExperience(1000, 80, 100);
                Assert.Empty(levelUps);
                // Progress 80 + 50 = 130 reaches the 100 needed, so the level goes 3 to 4 and 30
                // carries over. The total becomes 1050, and the last XP event reports (30, 100).
                session.AddExperience(50);
                Assert.Equal(4, session.Level);
                Assert.Equal((1050L, 30L), (session.Experience, session.ExperienceProgress));
                Assert.Equal((3, 4), (levelUps[0].FromLevel, levelUps[0].ToLevel));
                Assert.Equal((30L, 100L), xp[^1]);
            }
            finally
            {
                GameSession.OnLevelUp -= levelUps.Add;
                GameSession.OnXPChanged -= onXp;
            }
        }

        [Fact]
        public void Session_CurrentSectorKey_IsStoredForTheSpawners()
        {
            var session = Make<GameSession>();
            session.CurrentSectorKey = "alpha-prime";
            // Setting the key writes it to PlayerPrefs under sc_current_sector, where the spawners
            // read it.
            Assert.Equal("alpha-prime", PlayerPrefs.GetString("sc_current_sector"));
        }

        [Fact]
        public void LootTable_RollsCreditsInRange_AndDropsByChance()
        {
            var table = ScriptableObject.CreateInstance<LootTableConfig>();
            table.creditRewardMin = 10;
            table.creditRewardMax = 12;
            table.entries = new[]
            {
                new LootEntry { itemId = 7, dropChance = 1f, minQuantity = 2, maxQuantity = 2 },
                new LootEntry { itemId = 8, dropChance = 0f },
            };
            // Min 10 and max 12 are both inclusive; 50 rolls must all land in that range.
            for (int i = 0; i < 50; i++) Assert.InRange(table.RollCredits(), 10, 12);
            // A drop chance of 1 always drops and 0 never does, so exactly item 7 comes back, with
            // quantity 2 because min and max are both 2.
            var drops = table.RollDrops();
            Assert.Single(drops);
            Assert.Equal((7, 2), (drops[0].itemId, drops[0].quantity));
        }
    }
}
