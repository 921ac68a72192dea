/*
 * Carries two named Netcode messages, a target lock and a shot, and each one names a DalekAI by
 * its network object id. The sending peer first plays the effect on its own DalekAI, and then
 * Broadcast sends the message to the host, or from the host to every client. On receipt, the host
 * relays the message to all clients except the sender, and every receiver then looks up the
 * DalekAI and plays the effect locally. A peer must have run EnsureRegistered to receive either
 * message.
 */
using System;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Daleks
{
    /// <summary>
    /// Named messages carrying a Dalek's target lock and shots. A client sends to the host
    /// only, the host relays to everyone but the sender, and every peer plays the lock and
    /// shot effects locally.
    /// </summary>
    internal static class DalekNet
    {
        const string MsgLock = "Daleks_Lock";
        const string MsgFire = "Daleks_Fire";
        /// <summary>
        /// Remembers which manager holds the handlers, so registration happens once per manager and
        /// again when a new manager appears.
        /// </summary>
        static CustomMessagingManager registeredOn;

        static NetworkManager NM => NetworkManager.Singleton;

        public static void EnsureRegistered()
        {
            if (NM == null || NM.CustomMessagingManager == null) return;
            if (registeredOn == NM.CustomMessagingManager) return;
            registeredOn = NM.CustomMessagingManager;
            registeredOn.RegisterNamedMessageHandler(MsgLock, OnLock);
            registeredOn.RegisterNamedMessageHandler(MsgFire, OnFire);
        }

        public static void SendLock(DalekAI d, int player, int clip, bool angry)
        {
            d.OnLockLocal(player, clip, angry);
            // With ServerClientId as the exception, the host sends to every client, and a client
            // ignores it and sends to the host. 32 bytes holds the 17-byte payload (8 + 4 + 4 +
            // 1).
            Broadcast(MsgLock, 32, w =>
            {
                ulong id = d.NetworkObjectId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref player);
                w.WriteValueSafe(ref clip);
                w.WriteValueSafe(ref angry);
            }, NetworkManager.ServerClientId);
        }

        public static void SendFire(DalekAI d, int player, Vector3 aim)
        {
            d.OnFireLocal(player, aim);
            // The payload is 8 + 4 + 12 = 24 bytes, which fits within the 32 reserved.
            Broadcast(MsgFire, 32, w =>
            {
                ulong id = d.NetworkObjectId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref player);
                w.WriteValueSafe(ref aim);
            }, NetworkManager.ServerClientId);
        }

        static void OnLock(ulong sender, FastBufferReader r)
        {
            // Fields are read in the order SendLock writes them.
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out int clip);
            r.ReadValueSafe(out bool angry);
            // Host fans out; the sender already did its own effect.
            if (NM.IsServer) Broadcast(MsgLock, 32, w =>
            {
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref player);
                w.WriteValueSafe(ref clip);
                w.WriteValueSafe(ref angry);
            }, except: sender);
            // Find returns null when the id is not spawned on this peer, and the effect is then
            // skipped.
            Find(id)?.OnLockLocal(player, clip, angry);
        }

        static void OnFire(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out Vector3 aim);
            if (NM.IsServer) Broadcast(MsgFire, 32, w =>
            {
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref player);
                w.WriteValueSafe(ref aim);
            }, except: sender);
            Find(id)?.OnFireLocal(player, aim);
        }

        static DalekAI Find(ulong id)
        {
            if (NM == null || NM.SpawnManager == null) return null;
            if (NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var n) && n != null)
                return n.GetComponent<DalekAI>();
            return null;
        }

        /// <summary>Client sends to the host only; the host sends to everyone but <paramref name="except"/>.</summary>
        static void Broadcast(string name, int size, Action<FastBufferWriter> write, ulong except)
        {
            if (NM == null || NM.CustomMessagingManager == null) return;
            // A client never sends to other clients directly; the host relays for it.
            if (!NM.IsServer)
            {
                SendTo(NetworkManager.ServerClientId, name, size, write);
                return;
            }
            foreach (var id in NM.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId && id != except)
                    SendTo(id, name, size, write);
        }

        static void SendTo(ulong clientId, string name, int size, Action<FastBufferWriter> write)
        {
            using (var w = new FastBufferWriter(size, Unity.Collections.Allocator.Temp))
            {
                write(w);
                NM.CustomMessagingManager.SendNamedMessage(name, clientId, w, NetworkDelivery.Reliable);
            }
        }
    }
}
