/*
 * Plays whole rounds against DalekAI using Host's Round, Place, Me, State and Model helpers and
 * the stepping Engine. Each test starts a round with a few settings overridden, usually
 * PatrolSpeed 0 so the Dalek stays where Place puts it. It then sets the Dalek and the player in
 * the layout described below and runs time forward until a state or effect appears. Engine.Run
 * with a condition returns whether that condition held within the given time, so most asserts wrap
 * it. With yaw 90, a player at larger x stands ahead of the Dalek.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static Daleks.Tests.Host;

namespace Daleks.Tests
{
    /// <summary>The Dalek that the plugin spawns, in the stand-in's level: rooms of 16 m, walls
    /// between them at x and z = 16 and 32 with a door from 7 to 9 m along each room.</summary>
    public class RoundTests
    {
        /// <summary>
        /// The middle of the first room, 8 m from each of its walls.
        /// </summary>
        static readonly Vector3 Centre = new Vector3(8f, 0f, 8f);

        [Fact]
        public void SpawnsOnceARoundWithModelScanNodeTriggerAndHum()
        {
            var d = Round();
            // The Dalek must spawn on one of the level's inside AI nodes.
            Assert.Contains(RoundManager.Instance.insideAINodes, n => Vector3.Distance(n.transform.position, d.transform.position) < 0.5f);
            Assert.NotNull(Model(d));
            var scan = d.transform.GetComponentsInChildren<ScanNodeProperties>().Single();
            Assert.Equal(("Dalek", "EXTERMINATE!"), (scan.headerText, scan.subText));
            Assert.Same(d, d.transform.GetComponentsInChildren<EnemyAICollisionDetect>().Single().mainScript);
            Assert.Same(d.transform, d.creatureVoice.transform.parent);
            Assert.True(d.creatureSFX.isPlaying);
            Assert.Same(DalekSounds.Hum, d.creatureSFX.clip);
            // Two more seconds must not bring a second spawn.
            Engine.Run(2f);
            Assert.Single(RoundManager.Instance.SpawnedEnemies);
        }

        [Fact]
        public void PatrolGoesFromNodeToNodeWithTheHumFollowingItsSpeed()
        {
            var d = Round();
            var nodes = RoundManager.Instance.insideAINodes.Select(n => n.transform.position).ToList();
            var reached = new HashSet<int>();
            // Over 1500 steps of free patrol, every node the Dalek passes within 1 m of is
            // recorded.
            for (int i = 0; i < 1500; i++)
            {
                Engine.Step();
                reached.UnionWith(Enumerable.Range(0, nodes.Count).Where(k => Vector3.Distance(nodes[k], d.transform.position) < 1f));
            }
            Assert.True(reached.Count >= 3);
            Assert.Equal(DalekAI.Patrol, State(d));
            // at 2 m/s: pitch 1.025, volume 0.375
            Assert.Equal(1.025f, d.creatureSFX.pitch, 2);
            Assert.Equal(0.375f, d.creatureSFX.volume, 1);
        }

        [Fact]
        public void PlayerInSightIsLockedShoutedAtAndShotOnceThenReengaged()
        {
            var d = Round(("PatrolSpeed", 0), ("Damage", 30));
            Place(d, Centre, 90f, new Vector3(11f, 0f, 8f));
            // The player is 3 m ahead inside the cone, so the lock comes within half a second.
            Assert.True(Engine.Run(0.5f, () => State(d) == DalekAI.Exterminate));
            Assert.Same(Me, d.targetPlayer);
            Assert.Contains(d.creatureVoice.clip, DalekSounds.Short);
            Assert.True(d.creatureVoice.isPlaying);
            Assert.Equal(0.8f, Me.fearLevel);
            // the windup is the short clip's 1 s
            Engine.Run(0.8f);
            // 0.8 s into the 1 s windup, nothing has landed yet.
            Assert.Equal(100, Me.health);
            Engine.Run(0.5f);
            // By 1.3 s the shot has landed: 100 - 30 = 70, with a knockback above 10.
            Assert.Equal(70, Me.health);
            Assert.True(Me.externalForces.magnitude > 10f);
            Assert.Equal(DalekAI.Recover, State(d));
            // still in sight after RecoverTime: locked again
            Assert.True(Engine.Run(2f, () => State(d) == DalekAI.Exterminate));
        }

        [Fact]
        public void SightNeedsAClearLineAndTheConePast4Metres()
        {
            var d = Round(("PatrolSpeed", 0));
            // 2.5 m away, behind the wall at x = 16
            Place(d, new Vector3(14.5f, 0f, 4f), 90f, new Vector3(17.5f, 0f, 4f));
            // The wall blocks the line of sight even though 2.5 m is inside the 4 m any-angle
            // radius.
            Engine.Run(2f);
            Assert.Equal(DalekAI.Patrol, State(d));
            // 6 m behind, in the open
            Place(d, Centre, 90f, new Vector3(2f, 0f, 8f));
            // At 6 m the player is past the 4 m radius and outside the forward cone.
            Engine.Run(2f);
            Assert.Equal(DalekAI.Patrol, State(d));
            // 3 m behind: any angle within 4 m
            Me.TeleportPlayer(new Vector3(5f, 0f, 8f));
            Assert.True(Engine.Run(0.5f, () => State(d) == DalekAI.Exterminate));
        }

        [Fact]
        public void LostTargetIsHuntedAtItsLastSeenSpotThenPatrolResumes()
        {
            // Damage 1 keeps the player alive through the shot that the test waits for.
            var d = Round(("PatrolSpeed", 0), ("Damage", 1));
            var seen = new Vector3(11f, 0f, 8f);
            Place(d, Centre, 90f, seen);
            Assert.True(Engine.Run(2f, () => Me.health < 100));
            // behind the wall at z = 16, away from its door
            Me.TeleportPlayer(new Vector3(14f, 0f, 26f));
            // The wall cuts the line of sight, so the Dalek loses its target and starts hunting.
            Assert.True(Engine.Run(2f, () => State(d) == DalekAI.Hunt));
            Assert.True(Engine.Run(5f, () => State(d) == DalekAI.Patrol));
            // It must have driven to the last seen spot, (11, 0, 8), before returning to patrol.
            Assert.True(Vector3.Distance(d.transform.position, seen) < 1.5f);
        }

        [Fact]
        public void OnlyANoiseLoudEnoughAndNearEnoughSendsItHunting()
        {
            var d = Round(("PatrolSpeed", 0));
            d.transform.position = Centre;
            var round = RoundManager.Instance;
            // This noise is only 5 m away, so loudness 0.4 must be below what the Dalek reacts to.
            round.PlayAudibleNoise(Centre + Vector3.forward * 5f, 50f, 0.4f);
            Assert.Equal(DalekAI.Patrol, State(d));
            // 0.5 carries 20 m
            round.PlayAudibleNoise(Centre + Vector3.forward * 25f, 50f, 0.5f);
            Assert.Equal(DalekAI.Patrol, State(d));
            // 18 m is within the 20 m that loudness 0.5 carries.
            round.PlayAudibleNoise(Centre + Vector3.forward * 18f, 50f, 0.5f);
            Assert.Equal(DalekAI.Hunt, State(d));
            // The noise lies towards +z, so the Dalek must move past z = 12.
            Assert.True(Engine.Run(3f, () => d.transform.position.z > 12f));
        }

        [Fact]
        public void HitsClankCostHealthAngerItAndKillItAtZero()
        {
            var d = Round(("PatrolSpeed", 0), ("Health", 3));
            Place(d, Centre, 90f, new Vector3(6f, 0f, 8f));
            var trigger = Object.FindObjectOfType<EnemyAICollisionDetect>();
            // One hit from Me gives a clank and 3 - 1 = 2 HP, and the Dalek turns on the attacker
            // with a long clip.
            trigger.Hit(1, Vector3.forward, Me, true);
            Assert.Contains(DalekSounds.Clank, d.creatureVoice.playedClips);
            Assert.Equal(2, d.enemyHP);
            Assert.Equal(DalekAI.Exterminate, State(d));
            Assert.Same(Me, d.targetPlayer);
            Assert.Contains(d.creatureVoice.clip, DalekSounds.Long);
            Engine.Step();
            // One step later the model root is displaced, showing that a hit shakes the model.
            Assert.True(Model(d).Root.localPosition.magnitude > 0f);

            trigger.Hit(1, Vector3.forward, Me, true);
            trigger.Hit(1, Vector3.forward, Me, true);
            // Two more hits bring HP to zero and kill it.
            Assert.True(d.isEnemyDead);
            Assert.False(d.creatureVoice.isPlaying || d.creatureSFX.isPlaying);
            Assert.Contains(DalekSounds.Death, d.creatureVoice.playedClips);
            // the explosion, 2 m away
            Assert.Equal(75, Me.health);
            Engine.Run(3f);
            var m = Model(d);
            // Three seconds after death, the eye stalk has drooped to within 2° of 35°, the eye
            // light is off and every dome lamp shares one material.
            Assert.True(Quaternion.Angle(m.EyeStalk.localRotation, Quaternion.Euler(35f, 0f, 0f)) < 2f);
            Assert.False(m.EyeLight.enabled);
            Assert.True(m.DomeLights.All(r => r.sharedMaterial == m.DomeLights[0].sharedMaterial));

            d = Round(("Health", 0));
            // With Health 0, a hit of 1000 must not kill it, and the test expects 999 HP left.
            d.HitEnemyOnLocalClient(1000, Vector3.forward, Me);
            Assert.False(d.isEnemyDead);
            Assert.Equal(999, d.enemyHP);
        }

        [Fact]
        public void StunInTheWindupCancelsTheShot()
        {
            var d = Round(("PatrolSpeed", 0));
            Place(d, Centre, 90f, new Vector3(11f, 0f, 8f));
            Assert.True(Engine.Run(0.5f, () => State(d) == DalekAI.Exterminate));
            // A 2 s stun inside the 1 s windup means that after 1.5 s the Dalek is recovering and
            // the shot never fired.
            d.SetEnemyStunned(true, 2f);
            Engine.Run(1.5f);
            Assert.Equal(DalekAI.Recover, State(d));
            Assert.Equal(100, Me.health);
        }

        [Fact]
        public void BeamFadesAndIsGoneAfterFourTenths()
        {
            var d = Round(("PatrolSpeed", 0), ("Damage", 1));
            Place(d, Centre, 90f, new Vector3(11f, 0f, 8f));
            // Damage 1 keeps the player alive while the test waits for the first beam.
            Assert.True(Engine.Run(2f, () => Object.FindObjectOfType<DalekBeam>() != null));
            var beam = Object.FindObjectOfType<DalekBeam>();
            Engine.Run(0.3f);
            Assert.True(beam != null);
            // At 0.3 s the beam still exists with every light below intensity 400, so it has
            // dimmed; by 0.42 s it is destroyed, which Unity's == null reports.
            Assert.True(beam.GetComponentsInChildren<HDAdditionalLightData>().All(l => l.intensity < 400f));
            Engine.Run(0.12f);
            Assert.True(beam == null);
        }

        [Fact]
        public void ModelFollowsScaleAndEyeLightAndItsLampsTheVoice()
        {
            var d = Round(("PatrolSpeed", 0), ("ModelScale", 2), ("EyeLight", false));
            var m = Model(d);
            Assert.Equal(2f, m.Root.localScale.x);
            // EyeLight false leaves no eye light at all, rather than a disabled one.
            Assert.Null(m.EyeLight);
            // 44100 samples at 44100 Hz make a 1 s mono tone at amplitude 0.5, and it replaces
            // every short clip so the shout is known to be loud.
            var tone = AudioClip.Create("tone", 44100, 1, 44100, false);
            tone.SetData(Enumerable.Range(0, 44100).Select(i => 0.5f * Mathf.Sin(i * 0.1f)).ToArray(), 0);
            DalekSounds.Short.Clear();
            DalekSounds.Short.Add(tone);
            var off = m.DomeLights[0].sharedMaterial;
            Place(d, Centre, 90f, new Vector3(11f, 0f, 8f));
            Assert.True(Engine.Run(0.5f, () => State(d) == DalekAI.Exterminate));
            Engine.Run(0.1f);
            // While the shout plays, the lamps use another material; after the 1 s clip ends they
            // return to the original.
            Assert.True(m.DomeLights.All(r => r.sharedMaterial != off));
            Engine.Run(1.2f);
            Assert.True(m.DomeLights.All(r => r.sharedMaterial == off));
        }
    }
}
