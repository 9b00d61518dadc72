/*
 * Tests the menu and login backdrop components by creating each one with Make, advancing simulated
 * time through EngineLoop, and then reading the resulting transform, position, distance or audio
 * state. Each test builds its own objects. The two camera tests tag a camera MainCamera before any
 * frame runs, because the background camera is expected to follow that camera's yaw.
 */
using BrasaVia.Cameras;
using BrasaVia.Environment;
using BrasaVia.Helpers;
using BrasaVia.Login;
using BrasaVia.UI;
using UnityEngine;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>Backdrop behaviours of the menu and login scenes.</summary>
    public class SceneryTests : EngineTest
    {
        [Fact]
        public void BackgroundCamera_TurnsToAFractionOfTheMainCameraYaw()
        {
            var cam = Make<Camera>("Main Camera");
            // The tag marks this camera as the main camera, whose yaw the background camera is
            // expected to follow.
            cam.tag = "MainCamera";
            cam.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            var bg = Make<BackgroundCameraRotation>("BackgroundCamera");
            // Ten seconds of frames let any smoothing settle. The check is 0.3 × 90° = 27°,
            // compared to one decimal place.
            EngineLoop.Run(10f);
            Assert.Equal(27f, bg.transform.eulerAngles.y, 1);     // parallaxStrength 0.3 × 90°
        }

        [Fact]
        public void BackgroundCamera_KeepsTurningOn_WhenTheMainCameraYawPasses180()
        {
            var cam = Make<Camera>("Main Camera");
            cam.tag = "MainCamera";
            // The first run settles at 0.3 × 170° = 51°. The rotation then crosses 180°, where
            // Euler yaw 190° can read back as −170°.
            cam.transform.rotation = Quaternion.Euler(0f, 170f, 0f);
            var bg = Make<BackgroundCameraRotation>("BackgroundCamera");
            EngineLoop.Run(10f);
            cam.transform.rotation = Quaternion.Euler(0f, 190f, 0f);
            // Read as −170°, the target would be −51°, shown as 309°. The assertion expects the
            // yaw to keep growing to 57° instead.
            EngineLoop.Run(10f);
            Assert.Equal(57f, bg.transform.eulerAngles.y, 1);     // 0.3 × 190°, not 0.3 × −170°
        }

        [Fact]
        public void SlowRotate_And_PlanetRotate_SpinAtTheirSpeed()
        {
            var planet = Make<PlanetRotate>("Planet");
            Set(planet, "speed", 30f);
            var rock = Make<SlowRotate>("Rock");
            // Randomizing and speed variation are turned off so that the rock turns at exactly
            // 20°/s and its yaw after one second is predictable.
            Set(rock, "randomizeOnStart", false);
            Set(rock, "speedVariation", 0f);
            Set(rock, "rotationSpeed", new Vector3(0f, 20f, 0f));
            // After one second of frames, the planet's 30°/s and the rock's 20°/s give yaws of 30°
            // and 20°, checked to whole degrees.
            EngineLoop.Run(1f);
            Assert.Equal(30f, planet.transform.eulerAngles.y, 0);
            Assert.Equal(20f, rock.transform.eulerAngles.y, 0);
        }

        [Fact]
        public void LoginShipFlyby_FliesToEachWaypointAndLoops()
        {
            var a = new GameObject("A").transform;
            var b = new GameObject("B").transform;
            a.position = new Vector3(0f, 0f, 100f);
            // The two waypoints lie 100 units apart on the same z, so reaching each one is a clear
            // change of position.
            b.position = new Vector3(100f, 0f, 100f);
            var ship = Make<LoginShipFlyby>("Ship");
            Set(ship, "waypoints", new[] { a, b });
            // The index moving to 1 means the ship reached the first waypoint. The next line
            // confirms this by requiring the ship to be within 5 units of a.
            Assert.True(EngineLoop.RunUntil(() => Get<int>(ship, "_currentIndex") == 1, 5f));
            Assert.True(Vector3.Distance(ship.transform.position, a.position) < 5f);
            // The index wrapping back to 0 after b shows that the route loops instead of stopping
            // at its last waypoint.
            Assert.True(EngineLoop.RunUntil(() => Get<int>(ship, "_currentIndex") == 0, 10f));
            Assert.True(Vector3.Distance(ship.transform.position, b.position) < 5f);
        }

        [Fact]
        public void FollowPosition_And_BackgroundFollow_StayAtTheirTarget()
        {
            var rig = new GameObject("CameraRig").transform;
            var effects = Make<FollowPosition>("GlobalEffects");
            var background = Make<BackgroundFollow>("Background");
            Set(effects, "target", rig);
            Set(background, "cameraRig", rig);
            rig.position = new Vector3(5f, -2f, 40f);
            // A single frame is enough for both followers to copy the rig's new position exactly.
            EngineLoop.Step();
            Assert.Equal(rig.position, effects.transform.position);
            Assert.Equal(rig.position, background.transform.position);
        }

        [Fact]
        public void DistanceMeasurer_KeepsTheDistanceToItsTarget()
        {
            var measurer = Make<DistanceMeasurer>();
            measurer.targetObject = new GameObject("Target").transform;
            measurer.targetObject.position = new Vector3(3f, 4f, 0f);
            EngineLoop.Step();
            // The target at (3, 4, 0) lies 5 units from the origin, as a 3-4-5 triangle, checked
            // to four decimals.
            Assert.Equal(5f, measurer.distance, 4);
        }

        [Fact]
        public void MusicFadeIn_PlaysAndRisesToTargetVolume()
        {
            var music = Make<MusicFadeIn>("Music");
            var audio = music.GetComponent<AudioSource>();
            EngineLoop.Run(1f);
            Assert.True(audio.isPlaying);
            // After one second the fade has started but not finished, so the volume falls between
            // 0.2 and 0.4.
            Assert.InRange(audio.volume, 0.2f, 0.4f);
            // After 2.5 s in total, the fade has ended and the volume holds at 0.6.
            EngineLoop.Run(1.5f);
            Assert.Equal(0.6f, audio.volume, 4);
        }
    }
}
