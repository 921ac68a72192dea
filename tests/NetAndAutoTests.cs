/*
 * Exercises the Dalek's network messages and its automatic test mode through Host's NetworkManager
 * and its messaging manager. Fire packs a Daleks_Fire payload. The first test receives that
 * payload as host and checks both the relay and the local effects. It then turns the same manager
 * into a client to check that lock messages go only to the server. The second test runs
 * Program.Main with AutoTest on and reads the log and the screenshot files it leaves.
 */
using System.IO;
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Daleks.Tests.Host;

namespace Daleks.Tests
{
    public class NetAndAutoTests
    {
        /// <summary>
        /// 8 + 4 + 12 = 24 bytes fits the 32-byte writer, and the field order must match the order
        /// in which the receiver reads them.
        /// </summary>
        static byte[] Fire(ulong id, int player, Vector3 aim)
        {
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref player);
                w.WriteValueSafe(ref aim);
                return w.ToArray();
            }
        }

        [Fact]
        public void HostRelaysAShotToTheOtherClientsAndPlaysIt_ClientSendsToTheHostAlone()
        {
            // SightRange 0: its own AI sees no one, only the messages act
            var d = Round(("SightRange", 0), ("Damage", 30));
            var net = NetworkManager.Singleton;
            // Clients 1 and 2 plus the host leave the relay exactly one other client to reach.
            net.ConnectClient(1);
            net.ConnectClient(2);
            var messages = net.CustomMessagingManager;
            Place(d, new Vector3(8f, 0f, 8f), 90f, new Vector3(14f, 0f, 8f));

            var shot = Fire(d.NetworkObjectId, 0, Vector3.zero);
            messages.Receive("Daleks_Fire", 1, shot);
            // The host relays only to client 2, sending nothing back to sender 1 or to itself.
            var relayed = Assert.Single(messages.Sent);
            Assert.Equal(("Daleks_Fire", 2UL), (relayed.name, relayed.clientId));
            Assert.Equal(shot, relayed.data);
            Assert.True(Object.FindObjectOfType<DalekBeam>() != null);
            // The host also plays the shot itself, so a beam appears and 30 damage leaves 70.
            Assert.Equal(70, Me.health);

            Engine.Run(0.5f);
            // Once the beam has gone, a shot naming an unknown object id must spawn nothing and do
            // no damage.
            messages.Receive("Daleks_Fire", 1, Fire(999, 0, Vector3.zero));
            Assert.True(Object.FindObjectOfType<DalekBeam>() == null);
            Assert.Equal(70, Me.health);

            net.StartClient(1);
            messages.Sent.Clear();
            DalekNet.SendLock(d, 0, 0, false);
            var sent = Assert.Single(messages.Sent);
            Assert.Equal(("Daleks_Lock", NetworkManager.ServerClientId), (sent.name, sent.clientId));
            // The lock payload starts with the Dalek's network object id.
            new FastBufferReader(sent.data).ReadValueSafe(out ulong id);
            Assert.Equal(d.NetworkObjectId, id);
        }

        [Fact]
        public void AutoTestPlaysARoundThroughTheExampleAndQuits()
        {
            Configure(("AutoTest", true), ("SpawnAtStart", true));
            var log = Capture(() => Program.Main(new string[0]));
            Assert.Contains("===== RÉSUMÉ =====", log);
            // The summary must show that the first stage reached Exterminate and landed at least
            // one hit.
            Assert.Matches("1-a-decouvert : états [^;]*Exterminate[^;]*; touché [1-9]", log);
            Assert.Matches("4-destruction : états [^;]*Mort", log);
            Assert.Contains("Aucune erreur du mod.", log);
            foreach (var capture in new[] { "portrait", "tir1", "detruit" })
                Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "Daleks", "autotest", capture + ".png")), capture);
            // The whole scripted round must finish in under 600 s of game time.
            Assert.True(Time.time < 600f);
        }
    }
}
