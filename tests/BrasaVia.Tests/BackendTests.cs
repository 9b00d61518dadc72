/*
 * Runs the game's HTTP calls against the test server held in _server and checks both what each
 * call returns and what it leaves in the GameSession. All async calls here go through Call, which
 * starts the call inside the engine loop and then reads its result, so every assertion runs after
 * the call has finished. Most tests act through BackendAPI and then call ServerManager.LoadAsync,
 * which confirms that the change was stored on the server and comes back into the session. The
 * server's clock can be moved forward, so timed skill training becomes due without waiting. The
 * last two tests stop the server or send an unknown token, and expect empty lists, null, false or
 * an error text instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BrasaVia.Core;
using BrasaVia.Managers;
using BrasaVia.Network;
using UnityEngine;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>The game's HTTP calls (BackendAPI, ServerManager) against the backend stand-in: sectors, skills, jump drive,
    /// missions, fire groups, the bearer token, save and load; then what the code does when the server is down or refuses.</summary>
    public class BackendTests : EngineTest
    {
        /// <summary>An async call of the game run from inside the loop until it completes (within 60 s); its result.</summary>
        private static T Call<T>(Func<Task<T>> call)
        {
            // OnLoop returns nothing, so the task is captured through the closure. Reading Result
            // afterwards gives its value, or rethrows a failure of the call wrapped in an
            // AggregateException.
            Task<T> task = null;
            OnLoop(() => task = call(), 60f);
            return task.Result;
        }

        /// <summary>
        /// The method group becomes a Func&lt;Task&lt;bool&gt;&gt; for Call. True means the load
        /// succeeded; the error-path tests expect false when the server is down or the token is
        /// unknown.
        /// </summary>
        private static bool Load() => Call(ServerManager.LoadAsync);

        // ── 6.12 ────────────────────────────────────────────────────────────
        [Fact]
        public void SectorListComesFromTheBackend()
        {
            Server();
            // The list keeps the server's order, so index 1 is alpha-prime and index 2 is
            // void-nexus in the asserts below.
            var sectors = Call(BackendAPI.GetSectorsAsync);

            Assert.Equal(new[] { "tutorial", "alpha-prime", "void-nexus", "corsair-haven" }, sectors.Select(s => s.sectorKey));
            var alpha = sectors[1];
            Assert.Equal(("Alpha Prime", "safe", 1, 0f, 100, "zone-1"),
                         (alpha.displayName, alpha.sectorType, alpha.controllingFaction, alpha.mapX, alpha.maxPlayers, alpha.zoneServerId));
            // These coordinates give the 277 map units that the jump test counts from alpha-prime
            // at mapX 0: √(250² + 120²) = √76900 ≈ 277.3.
            Assert.Equal((250f, 120f), (sectors[2].mapX, sectors[2].mapY));
            Assert.True(alpha.IsHomeWorld);
            Assert.False(sectors[0].IsHomeWorld);
            Assert.True(sectors[0].IsConquerable);
        }

        // ── 6.13 ────────────────────────────────────────────────────────────
        [Fact]
        public void SkillsTrainAndCompleteOnlyWhenDue()
        {
            Login("Kai");
            var (skills, times, xp) = Call(BackendAPI.GetSkillsAsync);
            Assert.Equal(2400L, xp);
            Assert.Equal(new[] { "computer", "engine", "hull", "weapons" }, skills.Select(s => s.category).Distinct().OrderBy(c => c));
            Assert.Equal(1, skills.Single(s => s.name == "rapid_fire").parentSkillId);
            Assert.Equal((1, 60, 100), (times[0].level, times[0].trainingSeconds, times[0].xpRequired));

            Assert.Contains("Voraussetzung", Call(() => BackendAPI.TrainSkillAsync(2)).error);   // parent still at level 0
            var train = Call(() => BackendAPI.TrainSkillAsync(1));
            // availableXp is the 2400 pool less the 100 xpCost of level 1 (2400 − 100 = 2300), and
            // that cost matches times[0].xpRequired.
            Assert.Equal(("", 1, 1, 60, 100L, 2300L), (train.error, train.skillId, train.trainToLevel, train.trainingSeconds, train.xpCost, train.availableXp));
            var finishes = DateTime.Parse(train.finishesAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // The window around the 60 s training time allows for the delay between the server
            // stamping finishesAt and this check against the local clock.
            Assert.InRange((finishes - DateTime.UtcNow).TotalSeconds, 50, 61);

            Assert.NotEmpty(Call(() => BackendAPI.CompleteSkillAsync(1)).error);             // not due yet
            // Moving the server clock 61 s forward, one second past the 60 s training, makes
            // completion due without waiting in real time. The request just before this one shows
            // that completion is refused until then.
            _server.AdvanceClock(TimeSpan.FromSeconds(61));
            var done = Call(() => BackendAPI.CompleteSkillAsync(1));
            Assert.Equal(("", 1), (done.error, done.newLevel));
            // A fresh skill list confirms that the new level is stored on the server and not only
            // reported in the completion reply.
            Assert.Equal(1, Call(BackendAPI.GetSkillsAsync).skills.Single(s => s.id == 1).currentLevel);
        }

        // ── 6.14 ────────────────────────────────────────────────────────────
        [Fact]
        public void JumpDriveJumpsWithinRangeAndSpendsTylonit()
        {
            var gs = Login("Ines");                                                            // in alpha-prime
            var drive = Call(BackendAPI.GetJumpDriveAsync);
            Assert.Equal(("Sprungantrieb Mk I", 3, 20, 12f, 5),
                         (drive.displayName, drive.maxRange, drive.tankSize, drive.chargeTimeSec, drive.tylonitCurrent));

            var jump = Call(() => BackendAPI.JumpAsync("alpha-prime", "void-nexus"));         // 277 map units: 3 hops
            Assert.Equal((true, 3, "void-nexus", ""), (jump.success, jump.tylonitSpent, jump.toSectorKey, jump.error));
            // 5 − 3 = 2: the jump's cost was taken from the tank, and this is what makes the later
            // 3-hop jump fail for lack of Tylonit.
            Assert.Equal(2, Call(BackendAPI.GetJumpDriveAsync).tylonitCurrent);

            var far = Call(() => BackendAPI.JumpAsync("void-nexus", "corsair-haven"));        // 373 units: 4 hops
            Assert.False(far.success);
            Assert.Contains("Reichweite", far.error);
            var dry = Call(() => BackendAPI.JumpAsync("void-nexus", "alpha-prime"));          // 3 hops, 2 Tylonit left
            Assert.False(dry.success);
            Assert.Contains("Tylonit", dry.error);

            Assert.True(Load());
            // After the load the session's spawn sector is the jump's target, so the jump is kept
            // on the server and not only answered.
            Assert.Equal("void-nexus", gs.SpawnSectorId);
        }

        // ── 6.15 ────────────────────────────────────────────────────────────
        [Fact]
        public void DailyMissionsListAndAClaimPaysOnce()
        {
            var gs = Login("Oskar");
            var daily = Call(BackendAPI.GetDailyMissionsAsync);
            Assert.Equal(new[] { "active", "completed", "active" }, daily.Select(d => d.status));
            Assert.Equal(("Erzschürfer", 8, 20, "mining"), (daily[0].title, daily[0].progress, daily[0].targetCount, daily[0].category));

            // Id 2 is the second entry, the one already completed, as the claimed status checked
            // below shows. It is the only one that can be claimed.
            var claim = Call(() => BackendAPI.ClaimDailyMissionAsync(2));
            Assert.Equal((true, 1200, 250, 5, ""), (claim.success, claim.rewardCredits, claim.rewardXp, claim.rewardTylonit, claim.error));
            Assert.NotEmpty(Call(() => BackendAPI.ClaimDailyMissionAsync(2)).error);          // only once
            Assert.NotEmpty(Call(() => BackendAPI.ClaimDailyMissionAsync(1)).error);          // 8 of 20
            Assert.Equal("claimed", Call(BackendAPI.GetDailyMissionsAsync)[1].status);

            Assert.True(Load());
            // A fresh player's balances (5000 credits, 2400 XP, 12 Tylonit in LoadFillsTheSession)
            // plus one reward: 5000 + 1200 = 6200, 2400 + 250 = 2650, 12 + 5 = 17. A second payout
            // would show up here.
            Assert.Equal((6200L, 2650L, 17), (gs.Credits, gs.Experience, gs.MineralsTylonite));
        }

        [Fact]
        public void MissionsActiveAvailableAndAccept()
        {
            Login("Lena", tutorialDone: false);
            // With the tutorial not done, the player starts with exactly one active mission, the
            // tutorial, and its five objectives.
            var tutorial = Assert.Single(Call(BackendAPI.GetActiveMissionsAsync));
            Assert.Equal(("Grundausbildung", "tutorial", 5), (tutorial.name, tutorial.sector_key, tutorial.objectives.Length));
            Assert.Equal(("input_key", "w", 1, false), (tutorial.objectives[0].objective_type, tutorial.objectives[0].target_type,
                                                       tutorial.objectives[0].target_count, tutorial.objectives[0].completed));
            var nav = tutorial.objectives.First(o => o.objective_type == "navigate_to");
            Assert.Equal((101, 50f), (nav.spawn_ref_id, nav.radius_trigger));

            var offered = Call(() => BackendAPI.GetAvailableMissionsAsync("alpha-prime"));
            Assert.Equal(new[] { "Piratenplage", "Erzlieferung" }, offered.Select(m => m.name));
            Assert.Equal(("collect", 30, 1, 1, 1500), (offered[1].mission_type, offered[1].target_count, offered[1].objective_count,
                                                      offered[1].min_level, offered[1].reward_credits));

            // Mission 3 is offered[1], Erzlieferung, so the reply's name must match what the
            // available list showed.
            var accept = Call(() => BackendAPI.AcceptMissionAsync(3));
            Assert.Equal((true, 3, "Erzlieferung", ""), (accept.success, accept.missionId, accept.missionName, accept.error));
            Assert.NotEmpty(Call(() => BackendAPI.AcceptMissionAsync(3)).error);              // already active
            var active = Call(BackendAPI.GetActiveMissionsAsync);
            Assert.Equal(new[] { "Grundausbildung", "Erzlieferung" }, active.Select(m => m.name));
            // The id returned by the accept is the one the active list carries, so it can be used
            // to find the accepted mission there.
            Assert.Equal(accept.playerMissionId, active[1].playerMissionId);
            // An accepted mission is no longer offered, so id 3 now appears only in the active
            // list.
            Assert.DoesNotContain(Call(() => BackendAPI.GetAvailableMissionsAsync("alpha-prime")), m => m.id == 3);
        }

        // ── 6.16 ────────────────────────────────────────────────────────────
        [Fact]
        public void FireGroupsAreSavedForTheNextLoad()
        {
            var gs = Login("Pavel");
            // Each pair is (slot index, fire group), as the load below shows: slot 0 gets group 2
            // and slot 1 gets group 3.
            var saved = Call(() => BackendAPI.SaveWeaponGroupsAsync(new[] { (0, 2), (1, 3) }));
            Assert.Equal((true, ""), (saved.success, saved.error));

            Assert.True(Load());
            Assert.Equal(new[] { 2, 3 }, gs.EquippedWeapons.OrderBy(w => w.SlotIndex).Select(w => w.FireGroup));

            // Slot 7 is not one of the ship's slots, so the save fails and the error names the
            // slot number.
            var wrong = Call(() => BackendAPI.SaveWeaponGroupsAsync(new[] { (7, 1) }));
            Assert.False(wrong.success);
            Assert.Contains("7", wrong.error);
        }

        // ── 6.17 ────────────────────────────────────────────────────────────
        [Fact]
        public void BearerTokenIsTheSessionsElseTheStoredOne()
        {
            // Nova still has the tutorial and Rhea has finished it, so the active mission list
            // shows whose token a request carried.
            string pupil = Server().CreatePlayer("Nova");                                     // tutorial mission active
            string pilot = _server.CreatePlayer("Rhea", tutorialDone: true);
            // No session exists yet, so the token stored under this key is the one sent.
            PlayerPrefs.SetString("sc_auth_token", pupil);
            Assert.Equal("Grundausbildung", Assert.Single(Call(BackendAPI.GetActiveMissionsAsync)).name);

            var gs = Make<GameSession>();
            // Once the session has a token, it is used instead of the stored one: Rhea accepts
            // mission 2 and sees only that mission.
            gs.Token = pilot;
            Assert.True(Call(() => BackendAPI.AcceptMissionAsync(2)).success);
            Assert.Equal("Piratenplage", Assert.Single(Call(BackendAPI.GetActiveMissionsAsync)).name);

            // Clearing the session's token falls back to the stored token, so Nova's tutorial is
            // seen again.
            gs.Token = null;
            Assert.Equal("Grundausbildung", Assert.Single(Call(BackendAPI.GetActiveMissionsAsync)).name);
        }

        // ── 6.18 ────────────────────────────────────────────────────────────
        [Fact]
        public void SaveIsWhatTheNextLoadReturns()
        {
            var gs = Login("Jorin");
            // Loading first fills the session from the server, so the values changed below are the
            // only differences from the saved state.
            Assert.True(Load());
            gs.SpawnSectorId = "corsair-haven";
            gs.LastPosition = new Vector3(120.5f, -4f, 980.25f);
            gs.LastRotationY = 135f;
            gs.SetHP(321f, gs.MaxHP);
            gs.SetEnergy(150f, gs.MaxEnergy);
            gs.EquippedWeapons.Single(w => w.SlotIndex == 0).AmmoCurrent = 123;
            gs.ShipCargo[1] = 4;
            gs.ShipCargo[2] = 7;
            Assert.True(Call(ServerManager.SaveAsync));

            // These local values are overwritten before loading, so the asserts can pass only if
            // the load restores what was saved.
            gs.LastRotationY = 0f;
            gs.ShipCargo.Clear();
            Assert.True(Load());
            // The saved LastPosition comes back as SpawnX, SpawnY and SpawnZ. MaxHP stays at 500
            // because only the current values were changed.
            Assert.Equal(("corsair-haven", 120.5f, -4f, 980.25f, 135f), (gs.SpawnSectorId, gs.SpawnX, gs.SpawnY, gs.SpawnZ, gs.LastRotationY));
            Assert.Equal((321f, 500f, 150f), (gs.CurrentHP, gs.MaxHP, gs.CurrentEnergy));
            Assert.Equal(new[] { 123, 0 }, gs.EquippedWeapons.OrderBy(w => w.SlotIndex).Select(w => w.AmmoCurrent));
            // The cargo is exactly the two saved entries: the 10 units a fresh player has in slot
            // 1 are replaced, not added to.
            Assert.Equal(new Dictionary<int, int> { [1] = 4, [2] = 7 }, gs.ShipCargo);
        }

        // ── 6.19 ────────────────────────────────────────────────────────────
        [Fact]
        public void LoadFillsTheSession()
        {
            var gs = Login("Mira", factionId: 2, tutorialDone: false);
            Assert.True(Load());

            // With the tutorial not done, both the spawn sector and the last sector are the
            // tutorial sector.
            Assert.Equal(("Mira", 2, false, "tutorial", "tutorial"), (gs.Username, gs.FactionId, gs.TutorialDone, gs.SpawnSectorId, gs.LastSector));
            Assert.True(gs.UserId > 0);
            // These starting values are the basis of the arithmetic in the other tests: 2400 XP
            // for training costs and 5000 credits for the mission reward.
            Assert.Equal((3, 2400L, 400L, 1500L, 5000L), (gs.Level, gs.Experience, gs.ExperienceProgress, gs.ExperienceToNextLevel, gs.Credits));
            Assert.Equal((40, 12), (gs.MineralsFerro, gs.MineralsTylonite));
            Assert.Equal((1, "Kestrel", "scout_mk1", "Scout Mk I", 120),
                         (gs.ActiveShipId, gs.CurrentShipName, gs.CurrentShipClass, gs.CurrentShipClassDisplay, gs.CargoCapacity));
            Assert.Equal((500f, 500f, 200f, 200f), (gs.CurrentHP, gs.MaxHP, gs.CurrentEnergy, gs.MaxEnergy));
            var cannon = gs.EquippedWeapons.Single(w => w.SlotIndex == 0);
            Assert.Equal(("Maschinenkanone S", "autocannon", 300, 1, 12f, 800f),
                         (cannon.DisplayName, cannon.WeaponClass, cannon.AmmoCurrent, cannon.FireGroup, cannon.BaseDamage, cannon.MaxRange));
            Assert.Equal("Schildgenerator S", Assert.Single(gs.EquippedModules).ModuleName);
            Assert.Equal(10, gs.ShipCargo[1]);
            var quest = Assert.Single(gs.CurrentQuests);
            Assert.Equal(("Grundausbildung", 1, 0, 5), (quest.Title, quest.MissionId, quest.CurrentProgress, quest.RequiredProgress));
            Assert.Equal(8, gs.Skills.Count);                                                  // LoadSkillsAsync followed
        }

        // ── 6.20 ────────────────────────────────────────────────────────────
        [Fact]
        public void LoadSkillsRebuildsSkillsAndTheRunningTraining()
        {
            var gs = Login("Talia");
            Call(() => BackendAPI.TrainSkillAsync(1));
            _server.AdvanceClock(TimeSpan.FromSeconds(61));
            Call(() => BackendAPI.CompleteSkillAsync(1));
            // Skill 1 is trained and completed first. Skill 3 is then left training, so the reload
            // has both a raised level and a running training to rebuild.
            var training = Call(() => BackendAPI.TrainSkillAsync(3));
            // The server does not know this local entry. The reload must drop it, because the
            // assert below requires ids 1 to 8 only.
            gs.Skills.Add(new GameSession.SkillInfo { Id = 99 });

            // The lambda awaits the load and returns a dummy true, so the call fits Call, which
            // takes a Task<T>.
            Call(async () => { await ServerManager.LoadSkillsAsync(); return true; });

            Assert.Equal(Enumerable.Range(1, 8), gs.Skills.Select(s => s.Id));
            Assert.Equal(1, gs.Skills.Single(s => s.Id == 1).CurrentLevel);
            var rapid = gs.Skills.Single(s => s.Id == 2);
            Assert.Equal(("Schnellfeuer", "weapons", 1, 5, false), (rapid.DisplayName, rapid.Category, rapid.ParentSkillId, rapid.MaxLevel, rapid.IsTraining));
            Assert.True(gs.Skills.Single(s => s.Id == 3).IsTraining);
            var t = gs.CurrentSkillTraining;
            Assert.Equal((3, "Rumpfpanzerung", 1), (t.SkillDefinitionId, t.SkillName, t.TargetLevel));
            // The end time is the server's finishesAt, parsed the same round-trip way, so the
            // session and the server agree on when the training ends.
            Assert.Equal(DateTime.Parse(training.finishesAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), t.EndTime);
        }

        // ── Error paths ─────────────────────────────────────────────────────
        [Fact]
        public void ServerDownGivesEmptyListsNullAndFalse()
        {
            var gs = Login("Ada");
            // Loading while the server is up puts data into the session, so the last assert can
            // show that a failed load leaves that data in place.
            Assert.True(Load());
            // From here no request reaches the server. Reads give empty lists or null, and actions
            // give false or an error text.
            _server.Stop();

            Assert.Empty(Call(BackendAPI.GetSectorsAsync));
            Assert.Empty(Call(BackendAPI.GetSkillsAsync).skills);
            Assert.Empty(Call(BackendAPI.GetDailyMissionsAsync));
            Assert.Empty(Call(BackendAPI.GetActiveMissionsAsync));
            Assert.Null(Call(BackendAPI.GetJumpDriveAsync));
            var jump = Call(() => BackendAPI.JumpAsync("alpha-prime", "void-nexus"));
            Assert.False(jump.success);
            Assert.NotEmpty(jump.error);
            Assert.NotEmpty(Call(() => BackendAPI.TrainSkillAsync(1)).error);
            Assert.NotEmpty(Call(() => BackendAPI.CompleteSkillAsync(1)).error);
            Assert.NotEmpty(Call(() => BackendAPI.SaveWeaponGroupsAsync(new[] { (0, 1) })).error);
            Assert.NotEmpty(Call(() => BackendAPI.AcceptMissionAsync(3)).error);
            Assert.False(Call(ServerManager.SaveAsync));
            Assert.False(Load());
            Assert.Equal("Ada", gs.Username);                                                  // the session stays as loaded
        }

        [Fact]
        public void UnknownTokenIsRefused()
        {
            Server().CreatePlayer("Real");
            var gs = Make<GameSession>();
            // The server never issued this token; the only player that exists is Real.
            gs.Token = "tok-forged";

            Assert.Equal(4, Call(BackendAPI.GetSectorsAsync).Count);                           // the sector list is public
            Assert.Empty(Call(BackendAPI.GetSkillsAsync).skills);
            Assert.Null(Call(BackendAPI.GetJumpDriveAsync));
            Assert.Empty(Call(() => BackendAPI.GetAvailableMissionsAsync()));
            Assert.Equal("Nicht angemeldet", Call(() => BackendAPI.TrainSkillAsync(1)).error);
            var claim = Call(() => BackendAPI.ClaimDailyMissionAsync(2));
            Assert.Equal((false, 0, "Nicht angemeldet"), (claim.success, claim.rewardCredits, claim.error));
            Assert.False(Call(() => BackendAPI.JumpAsync("alpha-prime", "void-nexus")).success);
            Assert.False(Call(ServerManager.SaveAsync));
            Assert.False(Load());
            // Username stays null because the load was refused, so nothing was written into the
            // new session.
            Assert.Null(gs.Username);
        }
    }
}
