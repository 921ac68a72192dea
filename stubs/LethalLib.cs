// Stand-in for LethalLib: network prefabs kept inactive until cloned, and a record of the enemies
// registered with their rarity, levels, bestiary file and keyword.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject holder;

        /// <summary>A prefab with a NetworkObject, under an inactive holder so it runs nothing until cloned.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null)
            {
                holder = new GameObject("LethalLibPrefabs");
                holder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes { None = 0, All = ~0 }
    }

    public static class Enemies
    {
        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags,
                                         TerminalNode infoNode, TerminalKeyword infoKeyword) =>
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, spawnLevels = levelFlags, terminalNode = infoNode, infoKeyword = infoKeyword
            });
    }
}
