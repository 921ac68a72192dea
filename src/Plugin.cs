/*
 * Entry point of the BepInEx plugin. Awake binds every setting into static entries that the rest
 * of the mod reads, then loads the sounds from the folder beside the plugin's assembly and
 * registers the Dalek built by DalekFactory with LethalLib. Update handles the SpawnAtStart debug
 * option: on the host it places one Dalek per round once the dungeon has finished generating.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace Daleks
{
    /// <summary>
    /// Le plugin : lit les réglages, charge les sons, construit le Dalek et l'inscrit auprès de
    /// LethalLib avec sa fiche du bestiaire.
    /// </summary>
    [BepInPlugin(GUID, "Daleks", "1.0.0")]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the BepInEx config file, daleks.cfg.
        /// </summary>
        public const string GUID = "daleks";

        /// <summary>
        /// Set first in Awake, because DalekSounds.Load and later code log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static so that other classes read the current values without holding a reference to the
        /// plugin.
        /// </summary>
        internal static ConfigEntry<float> ModelScale, PatrolSpeed, HuntSpeed, AimTime, RecoverTime, SightRange, SightAngle, VoiceVolume;
        internal static ConfigEntry<int> MaxCount, Health, Damage;
        internal static ConfigEntry<bool> ExplodeOnDeath, EyeLight, DebugLogs, SpawnAtStart, AutoTest;

        private EnemyType dalek;
        /// <summary>
        /// True once this round's debug Dalek is placed; cleared whenever no generated dungeon
        /// exists, so the next round places another.
        /// </summary>
        private bool spawned;

        private void Awake()
        {
            Log = Logger;
            ModelScale = Config.Bind("Dalek", "ModelScale", 1f, "Taille du Dalek (1 : taille normale).");
            MaxCount = Config.Bind("Dalek", "MaxCount", 1, "Nombre maximal de Daleks à la fois (au moins 1).");
            Health = Config.Bind("Dalek", "Health", 12, "Points de vie (0 ou moins : indestructible).");
            PatrolSpeed = Config.Bind("Dalek", "PatrolSpeed", 2f, "Vitesse en patrouille (m/s).");
            HuntSpeed = Config.Bind("Dalek", "HuntSpeed", 4f, "Vitesse en chasse (m/s).");
            AimTime = Config.Bind("Dalek", "AimTime", 0f, "Temps de visée avant le tir, en secondes (0 : la durée du cri).");
            RecoverTime = Config.Bind("Dalek", "RecoverTime", 1.5f, "Pause après un tir, en secondes.");
            SightRange = Config.Bind("Dalek", "SightRange", 30f, "Portée de la vue (m).");
            SightAngle = Config.Bind("Dalek", "SightAngle", 90f, "Largeur totale du cône de vision, en degrés.");
            Damage = Config.Bind("Dalek", "Damage", 100, "Dégâts d'un tir.");
            VoiceVolume = Config.Bind("Dalek", "VoiceVolume", 1f, "Volume de la voix (0 à 1).");
            ExplodeOnDeath = Config.Bind("Dalek", "ExplodeOnDeath", true, "Explose quand il est détruit.");
            EyeLight = Config.Bind("Dalek", "EyeLight", true, "L'œil éclaire devant lui.");
            DebugLogs = Config.Bind("Debug", "DebugLogs", false, "Journalise les états, les tirs et les coups.");
            SpawnAtStart = Config.Bind("Debug", "SpawnAtStart", false, "L'hôte place un Dalek dans chaque manche dès le niveau généré.");
            AutoTest = Config.Bind("Debug", "AutoTest", false, "Test automatique : joue une manche seul et quitte le jeu (demande SpawnAtStart).");

            // The sounds folder sits beside the plugin's DLL, with the short and long pools as
            // subfolders.
            DalekSounds.Load(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "sounds"));
            var (type, file, keyword) = DalekFactory.Create();
            dalek = type;
            // Rarity 40 on every level type; the second and third values of the tuple become the
            // bestiary's terminal node and keyword.
            Enemies.RegisterEnemy(type, 40, Levels.LevelTypes.All, file, keyword);
            // Only the driver is added here; SpawnAtStart is not switched on along with it.
            if (AutoTest.Value) gameObject.AddComponent<AutoTestDriver>();
            Log.LogInfo($"Daleks chargé : {DalekSounds.Short.Count} cri(s) court(s), {DalekSounds.Long.Count} long(s).");
        }

        // SpawnAtStart : l'hôte pose un Dalek sur un nœud IA, une fois par manche, dès le niveau généré
        private void Update()
        {
            var round = RoundManager.Instance;
            // Leaving or regenerating a level drops the flag before the new dungeon is ready.
            if (round == null || !round.dungeonCompletedGenerating) { spawned = false; return; }
            // Only the server places the Dalek, and only once per round. With no AI nodes, spawned
            // stays false, so this is tried again on each frame until nodes exist.
            if (spawned || !SpawnAtStart.Value || !NetworkManager.Singleton.IsServer || round.insideAINodes.Length == 0) return;
            spawned = true;
            // The integer Random.Range excludes its maximum, so any node index can come out.
            var node = round.insideAINodes[Random.Range(0, round.insideAINodes.Length)].transform.position;
            round.SpawnEnemyGameObject(node, 0f, dalek);
            Log.LogInfo($"Dalek placé en {node}.");
        }
    }
}
