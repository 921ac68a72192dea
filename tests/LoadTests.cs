/*
 * Checks plugin start-up through Host. Configure writes the config file before Load runs, and each
 * test then reads what Load left in the static state of Plugin, Enemies and DalekSounds. The first
 * test checks that defaults are written to the file and that an overridden value reaches both the
 * setting and the registered prefab. The second puts WAV files into the short-sounds folder before
 * loading and deletes them afterwards, whether the test passes or fails.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Daleks.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsSettingsAndRegistersTheDalek()
        {
            // Only Health is overridden, so every other key must be written to the file with its
            // default.
            Host.Configure(("Health", 5));
            var written = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("SightRange = 30", written);
            Assert.Contains("AutoTest = false", written);

            Host.Load();
            Assert.Equal(5, Plugin.Health.Value);
            // AutoTest is false, so Load must create no AutoTestDriver.
            Assert.Null(UnityEngine.Object.FindObjectOfType<AutoTestDriver>());
            // Last() takes the Dalek to be the most recent entry that Load added to the spawnable
            // list.
            var entry = Enemies.spawnableEnemies.Last();
            Assert.Equal("daleks", entry.infoKeyword.word);
            Assert.Contains("DALEKS", entry.terminalNode.displayText);
            var prefab = entry.enemy.enemyPrefab;
            var ai = prefab.GetComponent<DalekAI>();
            Assert.Equal(5, ai.enemyHP);
            Assert.NotNull(prefab.GetComponent<NavMeshAgent>());
            // Single() with includeInactive true requires exactly one hit trigger anywhere under
            // the prefab, and it must point at the same DalekAI.
            var hit = prefab.transform.GetComponentsInChildren<EnemyAICollisionDetect>(true).Single();
            Assert.Same(ai, hit.mainScript);
            Assert.True(hit.GetComponent<BoxCollider>().isTrigger);
            Assert.Equal("EXTERMINATE!", prefab.transform.GetComponentsInChildren<ScanNodeProperties>(true).Single().subText);
        }

        [Fact]
        public void SoundsLoadWavFilesSkipBadOnesAndSynthesiseTheRest()
        {
            var dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "sounds", "short");
            string tone = Path.Combine(dir, "zz_tone.wav"), bad = Path.Combine(dir, "zz_bad.wav");
            try
            {
                // 0.5 s of 16-bit stereo at 22050 Hz
                using (var w = new BinaryWriter(File.Create(tone)))
                {
                    // 0.5 s × 22050 frames × 2 channels × 2 bytes gives 44100 data bytes.
                    int bytes = 22050 / 2 * 4;
                    // The RIFF size counts everything after its own field: 4 bytes of WAVE, 24 of
                    // the fmt chunk and 8 of the data header, hence 36 + bytes.
                    w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8);
                    w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(22050); w.Write(22050 * 4); w.Write((short)4); w.Write((short)16);
                    w.Write("data"u8); w.Write(bytes);
                    // bytes / 2 = 22050 samples, interleaved left and right, which makes 11025
                    // frames.
                    for (int i = 0; i < bytes / 2; i++) w.Write((short)(8000 * Math.Sin(i * 0.05)));
                }
                File.WriteAllText(bad, "pas un son");
                Host.Configure();
                var log = Host.Capture(Host.Load);

                // The text file must be absent from the list and named in the log, and blank must
                // come before zz_tone.
                Assert.Equal(new[] { "blank", "zz_tone" }, DalekSounds.Short.Select(c => c.name));
                Assert.Equal(0.5f, DalekSounds.Short[1].length, 3);
                Assert.Contains("zz_bad.wav", log);
                Assert.Equal(2f, DalekSounds.Long.Single().length, 3);
                foreach (var clip in new[] { DalekSounds.Hum, DalekSounds.Clank, DalekSounds.Zap, DalekSounds.Death })
                {
                    var data = new float[clip.samples];
                    clip.GetData(data, 0);
                    // A peak above 0.2 rules out silent clips, and the clip name is passed as the
                    // failure message.
                    Assert.True(data.Max(Math.Abs) > 0.2f, clip.name);
                }
            }
            finally { File.Delete(tone); File.Delete(bad); }
        }
    }
}
